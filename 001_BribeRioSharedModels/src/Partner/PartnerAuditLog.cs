/*
 * Maps rows of the Supabase table partner_audit_log to a model that raises PropertyChanged on
 * every property set, so a UI bound to it refreshes whenever a value changes. Plain DTOs sit
 * alongside it with no change notification: a stock snapshot for export and sync, request and
 * response pairs for sending and accepting a partner invitation, and a record of one product's
 * conflicting local and server quantities. The audit model turns its action value into German
 * display text for the UI, and that text is never sent to the database.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels.Partner
{
    /// <summary>
    /// Ein Eintrag im privaten Audit-Log.
    /// </summary>
    [Table("partner_audit_log")]
    public class PartnerAuditLog : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// The key is a long here, while the other keys and ids in this file are int.
        /// </summary>
        private long _id;
        private int _firmaId;
        /// <summary>
        /// Nullable, so an entry can be stored for a company alone with no partner company or link
        /// attached.
        /// </summary>
        private int? _partnerFirmaId;
        private int? _verknuepfungId;
        private AuditAktion _aktion;
        /// <summary>
        /// Every string field starts as "" and its setter turns null into "", so reading these
        /// properties never returns null.
        /// </summary>
        private string _details = "";
        private Guid _userId;
        private string _userName = "";
        private string _ipAdresse = "";
        private string _userAgent = "";
        /// <summary>
        /// Set to the UTC time at construction; a row loaded from the table overwrites it through
        /// the setter.
        /// </summary>
        private DateTime _zeitstempel = DateTime.UtcNow;

        /// <summary>
        /// Raised once for each property on every set, even when the new value equals the old one.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed, so
        /// setters call it bare; a derived property such as AktionText has to be named explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        [PrimaryKey("id")]
        public long Id
        { get => _id; set { _id = value; OnPropertyChanged(); } }

        // ── Betroffene Firma ───────────────────────────────────────
        [Column("firma_id")]
        public int FirmaId
        { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

        [Column("partner_firma_id")]
        public int? PartnerFirmaId
        { get => _partnerFirmaId; set { _partnerFirmaId = value; OnPropertyChanged(); } }

        [Column("verknuepfung_id")]
        public int? VerknuepfungId
        { get => _verknuepfungId; set { _verknuepfungId = value; OnPropertyChanged(); } }

        // ── Was ist passiert? ─────────────────────────────────────
        [Column("aktion")]
        public AuditAktion Aktion
        {
            get => _aktion;
            // AktionText has no setter and is computed from Aktion, so a second notification is
            // sent for it; without it, a label bound to AktionText would keep showing the old
            // text. Values with no match in the switch show "Unbekannt".
            set { _aktion = value; OnPropertyChanged(); OnPropertyChanged(nameof(AktionText)); }
        }

        /// <summary>
        /// Null is stored as "", so a row read with a missing value still shows an empty text.
        /// </summary>
        [Column("details")]
        public string Details
        { get => _details; set { _details = value ?? ""; OnPropertyChanged(); } }

        // ── Wer hat es getan? ─────────────────────────────────────
        [Column("user_id")]
        public Guid UserId
        { get => _userId; set { _userId = value; OnPropertyChanged(); } }

        [Column("user_name")]
        public string UserName
        { get => _userName; set { _userName = value ?? ""; OnPropertyChanged(); } }

        [Column("ip_adresse")]
        public string IpAdresse
        { get => _ipAdresse; set { _ipAdresse = value ?? ""; OnPropertyChanged(); } }

        [Column("user_agent")]
        public string UserAgent
        { get => _userAgent; set { _userAgent = value ?? ""; OnPropertyChanged(); } }

        // ── Zeit ─────────────────────────────────────────────────
        [Column("zeitstempel")]
        public DateTime Zeitstempel
        { get => _zeitstempel; set { _zeitstempel = value; OnPropertyChanged(); } }

        // ── UI-Hilfsproperties ───────────────────────────────────
        [JsonIgnore]
        public string AktionText => Aktion switch
        {
            AuditAktion.PartnerAngefragt => "Partner angefragt",
            AuditAktion.PartnerBestaetigt => "Partner bestätigt",
            AuditAktion.PartnerAbgelehnt => "Partner abgelehnt",
            AuditAktion.PartnerWiderrufen => "Partner widerrufen",
            AuditAktion.FreigabeErteilt => "Freigabe erteilt",
            AuditAktion.FreigabeEntzogen => "Freigabe entzogen",
            AuditAktion.BestandSynchronisiert => "Bestand synchronisiert",
            AuditAktion.TokenRotiert => "Token rotiert",
            AuditAktion.ZugriffVerweigert => "Zugriff verweigert",
            AuditAktion.PartnerAbgelaufen => "Partner abgelaufen",
            AuditAktion.FreigabeGeaendert => "Freigabe geändert",
            _ => "Unbekannt"
        };

        /// <summary>
        /// Leaves all fields at their defaults: empty strings, a zero Guid and a creation time of
        /// the current UTC time.
        /// </summary>
        public PartnerAuditLog() { }
    }

    // ─────────────────────────────────────────────────────────────
    // Hilfsklasse: Lagerbestand-Snapshot für Sync
    // ─────────────────────────────────────────────────────────────
    public class PartnerLagerExportDto
    {
        /// <summary>
        /// Unlike PartnerAuditLog, this DTO has no table mapping and raises no change events.
        /// </summary>
        public int QuellFirmaId { get; set; }
        public string QuellFirmaName { get; set; } = "";
        /// <summary>
        /// Defaults to the moment the DTO is created, in UTC.
        /// </summary>
        public DateTime ExportiertAm { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Starts empty and is filled only if a caller assigns it.
        /// </summary>
        public string SyncHash { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so callers can add items right away without a null check.
        /// </summary>
        public List<PartnerLagerbestandDto> Artikel { get; set; } = new();
    }

    /// <summary>
    /// One product line inside PartnerLagerExportDto.Artikel.
    /// </summary>
    public class PartnerLagerbestandDto
    {
        public int ProduktId { get; set; }
        public string Artikelnummer { get; set; } = "";
        public string Bezeichnung { get; set; } = "";
        public string? Einheit { get; set; }
        public string? Kategorie { get; set; }
        /// <summary>
        /// The quantities, the price and the storage place are nullable, so "no value" can be told
        /// apart from zero.
        /// </summary>
        public int? BestandMenge { get; set; }
        public int? ReserviertMenge { get; set; }
        /// <summary>
        /// Kept as its own value; nothing in this class computes it from the stock and reserved
        /// quantities.
        /// </summary>
        public int? VerfuegbarMenge { get; set; }
        public decimal? VerkaufspreisNetto { get; set; }
        public string? Lagerort { get; set; }
        public DateTime LetzteAktualisierung { get; set; }
        public string SyncHash { get; set; } = "";
    }

    // ── Einladungs-Request / -Response ────────────────────────────
    public class PartnerEinladungRequest
    {
        public int EinladendeFirmaId { get; set; }
        public string EinladendeFirmaName { get; set; } = "";
        public string? Notiz { get; set; }
        /// <summary>
        /// Null means the request sets no expiry date.
        /// </summary>
        public DateTime? AblaufDatum { get; set; }
        public string ZielEmail { get; set; } = "";
        public Guid ErstelltVonUserId { get; set; }
        public string ErstelltVonName { get; set; } = "";
    }

    public class PartnerEinladungResponse
    {
        /// <summary>
        /// Fehler and the result fields are nullable; nothing here ties them to the value of
        /// Erfolg.
        /// </summary>
        public bool Erfolg { get; set; }
        public string? Einladungscode { get; set; }
        public string? Fehler { get; set; }
        public DateTime? GueltigBis { get; set; }
    }

    public class PartnerAnnahmeRequest
    {
        /// <summary>
        /// The code returned as Einladungscode in PartnerEinladungResponse is sent back here to
        /// accept the invitation.
        /// </summary>
        public string Einladungscode { get; set; } = "";
        public int AnnehmendeFirmaId { get; set; }
        public string AnnehmendeFirmaName { get; set; } = "";
        public Guid AngenommenVonUserId { get; set; }
    }

    public class PartnerAnnahmeResponse
    {
        public bool Erfolg { get; set; }
        public int? VerknuepfungId { get; set; }
        /// <summary>
        /// Null whenever the response carries no token.
        /// </summary>
        public string? PartnerToken { get; set; }
        public string? Fehler { get; set; }
    }

    // ── Sync-Konflikt ─────────────────────────────────────────────
    /// <summary>
    /// Lokale und Server-Menge eines Produkts mit Empfehlung zur Auflösung.
    /// </summary>
    public class SyncKonfliktDto
    {
        public int ProduktId { get; set; }
        public string Artikelnummer { get; set; } = "";
        public string Bezeichnung { get; set; } = "";
        /// <summary>
        /// Both quantities are nullable, so a side with no known quantity can still be shown as a
        /// conflict.
        /// </summary>
        public int? LokaleMenge { get; set; }
        public int? ServerMenge { get; set; }
        public DateTime LokaleAenderung { get; set; }
        public DateTime ServerAenderung { get; set; }
        /// <summary>
        /// Defaults to "Server gewinnt" unless the caller sets another recommendation.
        /// </summary>
        public string Empfehlung { get; set; } = "Server gewinnt";
    }
}
