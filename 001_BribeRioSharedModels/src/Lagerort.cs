/*
 * Models one row of the Postgrest table lagerorte as a bindable object. Each mapped property
 * writes its private field and then raises PropertyChanged so bound views refresh. Four integer
 * columns are paired with enum-typed views that cast in both directions and are left out of JSON,
 * so only the integers travel to and from the database. DisplayName and DisplayCode build readable
 * labels through fallback chains, and the selection and search helpers in this document match
 * typed text against these text properties. Setters neither validate nor compare, so assigning the
 * current value again still fires an event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// The table name binds the class to lagerorte. BaseModel supplies the Postgrest model
    /// plumbing, and each Column attribute below maps a property to its snake_case column.
    /// </summary>
    [Supabase.Postgrest.Attributes.Table("lagerorte")]
    public class LagerOrt : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Fields are read and written only through their properties, so every change passes
        /// through OnPropertyChanged. The underscore and plain-named fields behave the same.
        /// </summary>
        private int id;
        private int firmaId;
        private Guid userId;
        private string name;
        private string beschreibung;
        private bool istStandardLager;
        /// <summary>
        /// Nullable, so code reading Aktiv has to treat null as a third state next to true and
        /// false.
        /// </summary>
        private bool? aktiv;
        /// <summary>
        /// When the selection helper sorts, a null value is ranked as int.MaxValue, so entries
        /// without a sort order follow every entry that has one.
        /// </summary>
        private int? sortOrder;
        private string _gebaeude;
        private string _regal;
        private string _platz;
        private string _qrCode;
        private string _technischeId;

        private string _kurzcode;
        private string _anzeigename;
        private int _lagerArt;
        private int _strukturTyp;
        private int _lagerplatzStatus;
        private int _lagerplatzTyp;
        private string _bereich;
        private string _untereinheit;
        private string _feinposition;
        private int? _parentLagerortId;
        private decimal? _kapazitaet;
        private decimal? _traglast;
        private string _bemerkungen;
        private string _fotoUrl;
        private DateTime? _letzterZugriff;
        private int? _inventurIntervallTage;
        private DateTime? _naechsteInventur;
        private DateTime? _letzteInventur;
        private int? _standardFuerVerwendungszweck;

        /// <summary>
        /// The false argument keeps the id out of inserts so the database can assign it. On a
        /// freshly constructed object Id is 0, which DisplayName would show as LP-0.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        [Column("firma_id")]
        public int FirmaId
        {
            get => firmaId;
            set
            {
                firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        [Column("user_id")]
        public Guid UserId
        {
            get => userId;
            set
            {
                userId = value;
                OnPropertyChanged(nameof(UserId));
            }
        }

        /// <summary>
        /// Name is compared case-insensitively in the selection helper's exact match and is the
        /// last tie-breaker when inserting into a sorted list.
        /// </summary>
        [Column("name")]
        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        [Column("beschreibung")]
        public string Beschreibung
        {
            get => beschreibung;
            set
            {
                beschreibung = value;
                OnPropertyChanged(nameof(Beschreibung));
            }
        }

        /// <summary>
        /// The selection helper compares the negated flags, so true sorts before false and standard
        /// locations head the list.
        /// </summary>
        [Column("ist_standardlager")]
        public bool IstStandardLager
        {
            get => istStandardLager;
            set
            {
                istStandardLager = value;
                OnPropertyChanged(nameof(IstStandardLager));
            }
        }

        [Column("aktiv")]
        public bool? Aktiv
        {
            get => aktiv;
            set
            {
                aktiv = value;
                OnPropertyChanged(nameof(Aktiv));
            }
        }

        [Column("sort_order")]
        public int? SortOrder
        {
            get => sortOrder;
            set
            {
                sortOrder = value;
                OnPropertyChanged(nameof(SortOrder));
            }
        }

        [Column("gebaeude")]
        public string Gebaeude
        {
            get => _gebaeude;
            set
            {
                _gebaeude = value;
                OnPropertyChanged(nameof(Gebaeude));
            }
        }

        [Column("regal")]
        public string Regal
        {
            get => _regal;
            set
            {
                _regal = value;
                OnPropertyChanged(nameof(Regal));
            }
        }

        [Column("platz")]
        public string Platz
        {
            get => _platz;
            set
            {
                _platz = value;
                OnPropertyChanged(nameof(Platz));
            }
        }

        /// <summary>
        /// QRCode, like most text properties here, goes into the search haystack, so a scanned code
        /// typed as search text can find its location.
        /// </summary>
        [Column("qr_code")]
        public string QRCode
        {
            get => _qrCode;
            set
            {
                _qrCode = value;
                OnPropertyChanged(nameof(QRCode));
            }
        }

        /// <summary>
        /// GenerateTechnischeId fills this with LP- followed by the first eight hex digits of a new
        /// Guid in upper case, for example LP-1A2B3C4D.
        /// </summary>
        [Column("technische_id")]
        public string TechnischeId
        {
            get => _technischeId;
            set
            {
                _technischeId = value;
                OnPropertyChanged(nameof(TechnischeId));
            }
        }

        /// <summary>
        /// DisplayCode checks Kurzcode first, and DisplayName checks it third, after Anzeigename
        /// and Name.
        /// </summary>
        [Column("kurzcode")]
        public string? Kurzcode
        {
            get => _kurzcode;
            set
            {
                _kurzcode = value;
                OnPropertyChanged(nameof(Kurzcode));
            }
        }

        [Column("anzeigename")]
        public string? Anzeigename
        {
            get => _anzeigename;
            set
            {
                _anzeigename = value;
                OnPropertyChanged(nameof(Anzeigename));
            }
        }

        /// <summary>
        /// Raw column value. The setter also announces LagerArt because that view is computed from
        /// this field, and without the second notification a binding to the enum would keep showing
        /// the old value.
        /// </summary>
        [Column("lager_art")]
        public int LagerArtInt
        {
            get => _lagerArt;
            set
            {
                _lagerArt = value;
                OnPropertyChanged(nameof(LagerArtInt));
                OnPropertyChanged(nameof(LagerArt));
            }
        }
        /// <summary>
        /// The getter casts without a range check, so an integer with no matching member yields an
        /// undefined enum value, not an exception. Setting the enum goes through LagerArtInt, so
        /// both notifications fire.
        /// </summary>
        [JsonIgnore]
        public BribeRio.SharedModels.Enums.LagerArt LagerArt
        {
            get => (BribeRio.SharedModels.Enums.LagerArt)LagerArtInt;
            set => LagerArtInt = (int)value;
        }

        /// <summary>
        /// Same pairing as LagerArtInt, here announcing StrukturTyp alongside the raw integer.
        /// </summary>
        [Column("struktur_typ")]
        public int StrukturTypInt
        {
            get => _strukturTyp;
            set
            {
                _strukturTyp = value;
                OnPropertyChanged(nameof(StrukturTypInt));
                OnPropertyChanged(nameof(StrukturTyp));
            }
        }
        [JsonIgnore]
        public BribeRio.SharedModels.Enums.LagerStrukturTyp StrukturTyp
        {
            get => (BribeRio.SharedModels.Enums.LagerStrukturTyp)StrukturTypInt;
            set => StrukturTypInt = (int)value;
        }

        /// <summary>
        /// Same pairing again. The enum view is named LagerplatzStatusEnum, and the setter
        /// announces that name together with the integer.
        /// </summary>
        [Column("lagerplatz_status")]
        public int LagerplatzStatusInt
        {
            get => _lagerplatzStatus;
            set
            {
                _lagerplatzStatus = value;
                OnPropertyChanged(nameof(LagerplatzStatusInt));
                OnPropertyChanged(nameof(LagerplatzStatusEnum));
            }
        }
        [JsonIgnore]
        public BribeRio.SharedModels.Enums.LagerplatzStatus LagerplatzStatusEnum
        {
            get => (BribeRio.SharedModels.Enums.LagerplatzStatus)LagerplatzStatusInt;
            set => LagerplatzStatusInt = (int)value;
        }

        /// <summary>
        /// Same pairing, announcing LagerplatzTypEnum alongside the raw integer.
        /// </summary>
        [Column("lagerplatz_typ")]
        public int LagerplatzTypInt
        {
            get => _lagerplatzTyp;
            set
            {
                _lagerplatzTyp = value;
                OnPropertyChanged(nameof(LagerplatzTypInt));
                OnPropertyChanged(nameof(LagerplatzTypEnum));
            }
        }
        [JsonIgnore]
        public BribeRio.SharedModels.Enums.LagerplatzTyp LagerplatzTypEnum
        {
            get => (BribeRio.SharedModels.Enums.LagerplatzTyp)LagerplatzTypInt;
            set => LagerplatzTypInt = (int)value;
        }
        /// <summary>
        /// Bereich, Untereinheit and Feinposition are plain text columns with no structure imposed
        /// here. The search helper includes each of them in its haystack.
        /// </summary>
        [Column("bereich")]
        public string Bereich
        {
            get => _bereich;
            set
            {
                _bereich = value;
                OnPropertyChanged(nameof(Bereich));
            }
        }

        [Column("untereinheit")]
        public string Untereinheit
        {
            get => _untereinheit;
            set
            {
                _untereinheit = value;
                OnPropertyChanged(nameof(Untereinheit));
            }
        }

        [Column("feinposition")]
        public string Feinposition
        {
            get => _feinposition;
            set
            {
                _feinposition = value;
                OnPropertyChanged(nameof(Feinposition));
            }
        }

        /// <summary>
        /// Nullable, so a row may carry no parent value at all.
        /// </summary>
        [Column("parent_lagerort_id")]
        public int? ParentLagerortId
        {
            get => _parentLagerortId;
            set
            {
                _parentLagerortId = value;
                OnPropertyChanged(nameof(ParentLagerortId));
            }
        }

        [Column("kapazitaet")]
        public decimal? Kapazitaet
        {
            get => _kapazitaet;
            set
            {
                _kapazitaet = value;
                OnPropertyChanged(nameof(Kapazitaet));
            }
        }

        [Column("traglast")]
        public decimal? Traglast
        {
            get => _traglast;
            set
            {
                _traglast = value;
                OnPropertyChanged(nameof(Traglast));
            }
        }

        [Column("bemerkungen")]
        public string Bemerkungen
        {
            get => _bemerkungen;
            set
            {
                _bemerkungen = value;
                OnPropertyChanged(nameof(Bemerkungen));
            }
        }

        [Column("foto_url")]
        public string FotoUrl
        {
            get => _fotoUrl;
            set
            {
                _fotoUrl = value;
                OnPropertyChanged(nameof(FotoUrl));
            }
        }

        /// <summary>
        /// Kept nullable like the inventory dates below. Nothing in this class computes
        /// NaechsteInventur from LetzteInventur and InventurIntervallTage, so each is stored
        /// exactly as assigned.
        /// </summary>
        [Column("letzter_zugriff")]
        public DateTime? LetzterZugriff
        {
            get => _letzterZugriff;
            set
            {
                _letzterZugriff = value;
                OnPropertyChanged(nameof(LetzterZugriff));
            }
        }

        [Column("inventur_intervall_tage")]
        public int? InventurIntervallTage
        {
            get => _inventurIntervallTage;
            set
            {
                _inventurIntervallTage = value;
                OnPropertyChanged(nameof(InventurIntervallTage));
            }
        }

        [Column("naechste_inventur")]
        public DateTime? NaechsteInventur
        {
            get => _naechsteInventur;
            set
            {
                _naechsteInventur = value;
                OnPropertyChanged(nameof(NaechsteInventur));
            }
        }

        [Column("letzte_inventur")]
        public DateTime? LetzteInventur
        {
            get => _letzteInventur;
            set
            {
                _letzteInventur = value;
                OnPropertyChanged(nameof(LetzteInventur));
            }
        }

        [Column("standard_fuer_verwendungszweck")]
        public int? StandardFuerVerwendungszweck
        {
            get => _standardFuerVerwendungszweck;
            set
            {
                _standardFuerVerwendungszweck = value;
                OnPropertyChanged(nameof(StandardFuerVerwendungszweck));
            }
        }

        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // The fallback order is Anzeigename, then Name, then Kurzcode, and whitespace-only
                // strings count as empty for these three. TechnischeId is only checked for null,
                // so a blank TechnischeId is returned as it is. With every text null and Id 42,
                // the result is LP-42.
                if (!string.IsNullOrWhiteSpace(Anzeigename))
                    return Anzeigename;
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name;
                if (!string.IsNullOrWhiteSpace(Kurzcode))
                    return Kurzcode;
                return TechnischeId ?? $"LP-{Id}";
            }
        }

        [JsonIgnore]
        public string DisplayCode
        {
            get
            {
                // Unlike DisplayName, this skips a blank TechnischeId as well. The last fallback
                // is the bare Id with no prefix, so Id 42 gives 42.
                if (!string.IsNullOrWhiteSpace(Kurzcode))
                    return Kurzcode;
                if (!string.IsNullOrWhiteSpace(TechnischeId))
                    return TechnischeId;
                return Id.ToString();
            }
        }

        /// <summary>
        /// Erzeugt eine eindeutige technische ID für einen Lagerplatz
        /// </summary>
        public static string GenerateTechnischeId()
        {
            // Format: LP-<8 hex digits>
            return $"LP-{Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant()}";
        }

        /// <summary>
        /// Raised by every setter, including the extra enum notifications from the four
        /// integer-backed properties.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies n only when no argument is passed. Every setter here passes
        /// nameof explicitly, so the cross notifications name the enum view rather than the setter.
        /// The null-conditional invoke does nothing when no handler is attached.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
