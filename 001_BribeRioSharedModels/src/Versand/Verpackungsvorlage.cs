/*
 * Describes a company's reusable packaging template, stored in the verpackungsvorlagen table, with
 * outer dimensions, empty weight and an optional load capacity. Volume, girth and volumetric
 * weight are computed on read and marked JsonIgnore, so they stay out of serialized rows. Setting
 * any dimension calls MasseGeaendert, and setting either weight raises HoechstgewichtKg, so bound
 * views see derived values change together with their inputs.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Versand
{
    [Table("verpackungsvorlagen")]
    public class Verpackungsvorlage : VersandBaseModel
    {
        /// <summary>
        /// Divisor for volumetric weight: a 40 × 30 × 20 cm box gives 24000 / 5000 = 4.8 kg.
        /// </summary>
        public const decimal VolumenDivisor = 5000m;

        private int _id;
        private int _firmaId;
        private string _name = "";
        private decimal _laengeCm;
        private decimal _breiteCm;
        private decimal _hoeheCm;
        private decimal _leergewichtKg;
        /// <summary>
        /// Null or zero means no load limit is known, which makes HoechstgewichtKg null.
        /// </summary>
        private decimal? _maxTraglastKg;
        private bool _istAktiv = true;
        private int _sortOrder;

        [PrimaryKey("id", false)]
        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(nameof(Id)); }
        }

        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
        }

        [Column("name")]
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        [Column("laenge_cm")]
        public decimal LaengeCm
        {
            get => _laengeCm;
            set
            {
                _laengeCm = value;
                OnPropertyChanged(nameof(LaengeCm));
                // Raised after the dimension's own notification, so every derived value is
                // recomputed from the field that has already been stored.
                MasseGeaendert();
            }
        }

        [Column("breite_cm")]
        public decimal BreiteCm
        {
            get => _breiteCm;
            set
            {
                _breiteCm = value;
                OnPropertyChanged(nameof(BreiteCm));
                MasseGeaendert();
            }
        }

        [Column("hoehe_cm")]
        public decimal HoeheCm
        {
            get => _hoeheCm;
            set
            {
                _hoeheCm = value;
                OnPropertyChanged(nameof(HoeheCm));
                MasseGeaendert();
            }
        }

        [Column("leergewicht_kg")]
        public decimal LeergewichtKg
        {
            get => _leergewichtKg;
            set
            {
                _leergewichtKg = value;
                OnPropertyChanged(nameof(LeergewichtKg));
                // The maximum gross weight depends on the empty weight, so it is announced here as
                // well.
                OnPropertyChanged(nameof(HoechstgewichtKg));
            }
        }

        [Column("max_traglast_kg")]
        public decimal? MaxTraglastKg
        {
            get => _maxTraglastKg;
            set
            {
                _maxTraglastKg = value;
                OnPropertyChanged(nameof(MaxTraglastKg));
                OnPropertyChanged(nameof(HoechstgewichtKg));
            }
        }

        [Column("ist_aktiv")]
        public bool IstAktiv
        {
            get => _istAktiv;
            set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); }
        }

        [Column("sort_order")]
        public int SortOrder
        {
            get => _sortOrder;
            set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); }
        }

        /// <summary>
        /// The 0.# format drops a trailing zero and shows 40, 30.5 and 20 as "40 × 30.5 × 20 cm".
        /// </summary>
        [JsonIgnore]
        public string MasseAnzeige
            => $"{LaengeCm:0.#} × {BreiteCm:0.#} × {HoeheCm:0.#} cm";

        /// <summary>
        /// True only when all three sides are positive; if any side is zero or negative, the
        /// volume, girth and volumetric weight are null.
        /// </summary>
        [JsonIgnore]
        public bool HatMasse => LaengeCm > 0 && BreiteCm > 0 && HoeheCm > 0;

        /// <summary>
        /// Cubic centimetres divided by 1000: 40 × 30 × 20 = 24000 cm³ gives 24 litres.
        /// </summary>
        [JsonIgnore]
        public decimal? VolumenLiter
            => HatMasse ? (LaengeCm * BreiteCm * HoeheCm) / 1000m : null;

        /// <summary>
        /// Treats the longest side as the length for the girth: 40 × 30 × 20 gives 40 + 2 × (30 +
        /// 20) = 140 cm, whichever field holds the 40.
        /// </summary>
        [JsonIgnore]
        public decimal LaengsteSeiteCm => Math.Max(LaengeCm, Math.Max(BreiteCm, HoeheCm));

        /// <summary>Länge + 2*(Breite+Höhe) — nur intern, nie für Versandsoftware-Felder.</summary>
        [JsonIgnore]
        public decimal? GurtmassCm
            => HatMasse ? LaengsteSeiteCm + 2m * (LaengeCm + BreiteCm + HoeheCm - LaengsteSeiteCm) : null;

        /// <summary>L × B × H / 5000 in kg — nur intern, nie für Versandsoftware-Felder.</summary>
        [JsonIgnore]
        public decimal? VolumengewichtKg
            => HatMasse ? (LaengeCm * BreiteCm * HoeheCm) / VolumenDivisor : null;

        /// <summary>
        /// Empty weight plus load capacity, for example 0.5 + 20 = 20.5 kg; it is null when the
        /// capacity is null or not above zero.
        /// </summary>
        [JsonIgnore]
        public decimal? HoechstgewichtKg
            => MaxTraglastKg is > 0m ? LeergewichtKg + MaxTraglastKg.Value : null;

        /// <summary>
        /// Lists the six values derived from the dimensions; HoechstgewichtKg is left out because
        /// it does not use them.
        /// </summary>
        private void MasseGeaendert()
        {
            OnPropertyChanged(nameof(MasseAnzeige));
            OnPropertyChanged(nameof(HatMasse));
            OnPropertyChanged(nameof(VolumenLiter));
            OnPropertyChanged(nameof(LaengsteSeiteCm));
            OnPropertyChanged(nameof(GurtmassCm));
            OnPropertyChanged(nameof(VolumengewichtKg));
        }
    }
}
