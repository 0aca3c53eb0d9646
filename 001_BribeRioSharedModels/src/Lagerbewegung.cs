/*
 * Maps one row of the lagerbewegungen table, a single stock movement, for the Supabase Postgrest
 * client. It holds a signed quantity change, optional source and target locations, batch, serial
 * and best-before data, stock before and after, and optional inventory links. Every column setter
 * goes through SetProperty, so PropertyChanged fires only when the value actually changes. Typ,
 * IstZugang, IstAbgang and Produkt are computed or attached in memory and marked JsonIgnore, so
 * they never travel in the JSON sent to the table.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels
{
    [Table("lagerbewegungen")]
    public class Lagerbewegung : BaseModel, INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        private int _produktId;
        /// <summary>
        /// Both location ids are nullable, so a movement can lack a source, a target or both.
        /// </summary>
        private int? _lagerOrtVonId;
        private int? _lagerOrtNachId;
        /// <summary>
        /// Signed delta: the sign alone gives the direction read by IstZugang and IstAbgang.
        /// </summary>
        private int _mengeDelta;
        /// <summary>
        /// Stored as a raw int because that is the column type; Typ converts it to and from the
        /// enum.
        /// </summary>
        private int _bewegungTyp;
        private DateTime _datum;
        private string? _referenz;
        private string? _notiz;
        private Guid _userId;
        private string? _charge;
        private string? _seriennummer;
        private DateTime? _mhd;
        private int? _bestandVorher;
        private int? _bestandNachher;
        private int? _inventurId;
        private int? _inventurPositionId;
        private Produkt? _produkt;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value changed. For example, setting MengeDelta from 5 to 5
        /// returns false and raises no event.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "")
        {
            // For the Produkt reference, this uses Produkt's own Equals, which is reference
            // equality unless that type overrides it.
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        [PrimaryKey("id", false)]
        public int Id { get => _id; set => SetProperty(ref _id, value); }

        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set => SetProperty(ref _firmaId, value); }

        [Column("produkt_id")]
        public int ProduktId { get => _produktId; set => SetProperty(ref _produktId, value); }

        [Column("lagerort_von_id")]
        public int? LagerOrtVonId { get => _lagerOrtVonId; set => SetProperty(ref _lagerOrtVonId, value); }

        [Column("lagerort_nach_id")]
        public int? LagerOrtNachId { get => _lagerOrtNachId; set => SetProperty(ref _lagerOrtNachId, value); }

        [Column("menge_delta")]
        public int MengeDelta { get => _mengeDelta; set => SetProperty(ref _mengeDelta, value); }

        [Column("bewegung_typ")]
        public int BewegungTyp { get => _bewegungTyp; set => SetProperty(ref _bewegungTyp, value); }

        [Column("datum")]
        public DateTime Datum { get => _datum; set => SetProperty(ref _datum, value); }

        [Column("referenz")]
        public string? Referenz { get => _referenz; set => SetProperty(ref _referenz, value); }

        [Column("notiz")]
        public string? Notiz { get => _notiz; set => SetProperty(ref _notiz, value); }

        [Column("user_id")]
        public Guid UserId { get => _userId; set => SetProperty(ref _userId, value); }

        [Column("charge")]
        public string? Charge { get => _charge; set => SetProperty(ref _charge, value); }

        [Column("seriennummer")]
        public string? Seriennummer { get => _seriennummer; set => SetProperty(ref _seriennummer, value); }

        [Column("mhd")]
        public DateTime? Mhd { get => _mhd; set => SetProperty(ref _mhd, value); }

        [Column("bestand_vorher")]
        public int? BestandVorher { get => _bestandVorher; set => SetProperty(ref _bestandVorher, value); }

        [Column("bestand_nachher")]
        public int? BestandNachher { get => _bestandNachher; set => SetProperty(ref _bestandNachher, value); }

        [Column("inventur_id")]
        public int? InventurId { get => _inventurId; set => SetProperty(ref _inventurId, value); }

        [Column("inventur_position_id")]
        public int? InventurPositionId { get => _inventurPositionId; set => SetProperty(ref _inventurPositionId, value); }

        /// <summary>
        /// The getter casts without a range check, so an int with no matching enum member still
        /// comes back as a LagerbewegungTyp.
        /// </summary>
        [JsonIgnore]
        public LagerbewegungTyp Typ
        {
            get => (LagerbewegungTyp)BewegungTyp;
            set
            {
                // The write goes through BewegungTyp, so the event that fires names BewegungTyp,
                // not Typ.
                if ((int)value != BewegungTyp)
                    BewegungTyp = (int)value;
            }
        }

        /// <summary>
        /// MengeDelta 3 makes this true, -2 makes IstAbgang true, and 0 makes both false.
        /// </summary>
        [JsonIgnore]
        public bool IstZugang => MengeDelta > 0;

        [JsonIgnore]
        public bool IstAbgang => MengeDelta < 0;

        /// <summary>
        /// An in-memory navigation object, not a column; ProduktId alone links the row to its
        /// product in the table.
        /// </summary>
        [JsonIgnore]
        public Produkt? Produkt { get => _produkt; set => SetProperty(ref _produkt, value); }
    }
}
