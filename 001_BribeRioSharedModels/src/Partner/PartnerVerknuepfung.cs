/*
 * Holds one row of the partner_verknuepfungen table, linking a company to a partner company, as a
 * Supabase Postgrest model with change notifications for binding. Each setter stores its value and
 * raises PropertyChanged for its own name. The Status setter also raises StatusText and IstAktiv,
 * which are derived from Status and excluded from JSON. String setters turn null into an empty
 * string, and ErstelltAm starts at the current UTC time when an instance is constructed.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels.Partner
{
    /// <summary>
    /// Zwei Firmen verknüpfen für Produktkatalog-Synchronisation.
    /// Die Verknüpfung muss von BEIDEN Seiten bestätigt werden,
    /// um die gegenseitige Zustimmung zu dokumentieren.
    /// </summary>
    [Table("partner_verknuepfungen")]
    public class PartnerVerknuepfung : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after each setter stores its value, which lets a bound list or form refresh
        /// without reloading the row.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The setters supply the property name themselves, and a null handler list means no event
        /// is invoked.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int _id;
        /// <summary>
        /// The false argument leaves Id out of inserted data, so the database assigns the key.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        private int _partnerFirmaId;
        [Column("partner_firma_id")]
        public int PartnerFirmaId { get => _partnerFirmaId; set { _partnerFirmaId = value; OnPropertyChanged(nameof(PartnerFirmaId)); } }

        /// <summary>
        /// Null is stored as an empty string here, and the same applies to every string column of
        /// this class.
        /// </summary>
        private string _partnerFirmaName = "";
        [Column("partner_firma_name")]
        public string PartnerFirmaName { get => _partnerFirmaName; set { _partnerFirmaName = value ?? ""; OnPropertyChanged(nameof(PartnerFirmaName)); } }

        private string _partnerFirmaHash = "";
        [Column("partner_firma_hash")]
        public string PartnerFirmaHash { get => _partnerFirmaHash; set { _partnerFirmaHash = value ?? ""; OnPropertyChanged(nameof(PartnerFirmaHash)); } }

        /// <summary>
        /// The Status setter raises three notifications, because StatusText and IstAktiv are both
        /// computed from Status and would otherwise appear unchanged to a bound view.
        /// </summary>
        private PartnerStatus _status;
        [Column("status")]
        public PartnerStatus Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(IstAktiv)); } }

        private string _einladungscode = "";
        [Column("einladungscode")]
        public string Einladungscode { get => _einladungscode; set { _einladungscode = value ?? ""; OnPropertyChanged(nameof(Einladungscode)); } }

        private string _partnerToken = "";
        [Column("partner_token")]
        public string PartnerToken { get => _partnerToken; set { _partnerToken = value ?? ""; OnPropertyChanged(nameof(PartnerToken)); } }

        /// <summary>
        /// Initialised to the current UTC time for new instances, and a value read from a row
        /// replaces it during deserialization.
        /// </summary>
        private DateTime _erstelltAm = DateTime.UtcNow;
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

        /// <summary>
        /// BestaetigtAm, AblaufDatum and WiderrufenAm stay null until they are assigned, and
        /// nothing in this class keeps them in line with Status.
        /// </summary>
        private DateTime? _bestaetigtAm;
        [Column("bestaetigt_am")]
        public DateTime? BestaetigtAm { get => _bestaetigtAm; set { _bestaetigtAm = value; OnPropertyChanged(nameof(BestaetigtAm)); } }

        private DateTime? _ablaufDatum;
        [Column("ablauf_datum")]
        public DateTime? AblaufDatum { get => _ablaufDatum; set { _ablaufDatum = value; OnPropertyChanged(nameof(AblaufDatum)); } }

        private DateTime? _widerrufenAm;
        [Column("widerrufen_am")]
        public DateTime? WiderrufenAm { get => _widerrufenAm; set { _widerrufenAm = value; OnPropertyChanged(nameof(WiderrufenAm)); } }

        private Guid _erstelltVonUserId;
        [Column("erstellt_von_user_id")]
        public Guid ErstelltVonUserId { get => _erstelltVonUserId; set { _erstelltVonUserId = value; OnPropertyChanged(nameof(ErstelltVonUserId)); } }

        private string _erstelltVonName = "";
        [Column("erstellt_von_name")]
        public string ErstelltVonName { get => _erstelltVonName; set { _erstelltVonName = value ?? ""; OnPropertyChanged(nameof(ErstelltVonName)); } }

        private string _notiz = "";
        [Column("notiz")]
        public string Notiz { get => _notiz; set { _notiz = value ?? ""; OnPropertyChanged(nameof(Notiz)); } }

        /// <summary>
        /// RowVer is a nullable byte array that the setter stores by reference, without copying it
        /// or checking its length.
        /// </summary>
        private byte[]? _rowVer;
        [Column("row_ver")]
        public byte[]? RowVer { get => _rowVer; set { _rowVer = value; OnPropertyChanged(nameof(RowVer)); } }

        // ================================================================
        //  Berechnete Properties
        // ================================================================

        [JsonIgnore]
        public bool IstAktiv => Status == PartnerStatus.Aktiv;

        /// <summary>
        /// Maps each of the five named PartnerStatus values to a German label, and any other value,
        /// such as an unmapped number from the database, is shown as "Unbekannt".
        /// </summary>
        [JsonIgnore]
        public string StatusText => Status switch
        {
            PartnerStatus.Angefragt => "Einladung gesendet",
            PartnerStatus.Aktiv => "Aktiv",
            PartnerStatus.Abgelehnt => "Abgelehnt",
            PartnerStatus.Widerrufen => "Widerrufen",
            PartnerStatus.Abgelaufen => "Abgelaufen",
            _ => "Unbekannt"
        };
    }
}
