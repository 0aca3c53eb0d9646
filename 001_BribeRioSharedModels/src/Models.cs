/*
 * Maps Postgrest rows for email accounts, per-recipient delivery status, email groups and folder
 * colours onto bindable objects. It also classifies database errors caused by absent account
 * connection columns. Each model derives from the Supabase BaseModel, [Table] names its table, and
 * [Column]/[PrimaryKey] map each property to a column. Every setter stores the value and then
 * raises PropertyChanged, even when the value is unchanged, so bindings refresh on any assignment.
 * EmailKontoVerbindungNichtVerfuegbarException pairs a fixed user message with a text test that
 * decides whether a failure matches that case.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels;

#region Email

/// <summary>
/// Ein Postkasten eines Benutzers.
/// </summary>
[Table("Email_Konten")]
public class EmailKonto : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firmaId;
    private Guid? benutzerId;
    private int typ;
    private bool istStandard;
    private int sortierung;
    private int? pop3ServerTage;
    private string anzeigeName = "";
    private string emailAdresse = "";
    private string smtpHost = "";
    /// <summary>
    /// These defaults apply only to a freshly constructed account: SMTP port 587 and IMAP port 993
    /// with SSL on, and both the inbox and the account active. Values deserialized from a row
    /// replace them.
    /// </summary>
    private int smtpPort = 587;
    private bool smtpEnableSsl = true;
    private string smtpUser = "";
    private string imapHost = "";
    private int imapPort = 993;
    private bool imapEnableSsl = true;
    private string imapUser = "";
    private bool posteingangAktiv = true;
    private string vaultRef = "";
    private bool aktiv = true;
    /// <summary>
    /// Both timestamps take DateTime.UtcNow when the object is constructed, so a new unsaved
    /// account carries its local creation time rather than a database value.
    /// </summary>
    private DateTime erstelltAm = DateTime.UtcNow;
    private DateTime geaendertAm = DateTime.UtcNow;

    /// <summary>
    /// With false, Postgrest does not send Id on insert, so the database assigns it. The local Id
    /// stays 0 until something assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    [Column("firma_id")]
    public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    // Nullable: bestehende DBs ohne migrations/06_email_konto_benutzer_und_vault.sql
    // liefern die Spalte ggf. nicht.
    [Column("benutzer_id")]
    public Guid? BenutzerId { get => benutzerId; set { benutzerId = value; OnPropertyChanged(nameof(BenutzerId)); } }

    /// <summary>Anzeigename im Absender: „Erika Beispiel &lt;erika@firma.example&gt;“.</summary>
    [Column("anzeige_name")]
    public string AnzeigeName { get => anzeigeName; set { anzeigeName = value; OnPropertyChanged(nameof(AnzeigeName)); } }
    /// <summary>EmailAccountProvider: eigener SMTP/IMAP-Server; Microsoft/Google mit OAuth2.</summary>
    [Column("typ")]
    public int Typ { get => typ; set { typ = value; OnPropertyChanged(nameof(Typ)); } }
    [Column("email_adresse")]
    public string EmailAdresse { get => emailAdresse; set { emailAdresse = value; OnPropertyChanged(nameof(EmailAdresse)); } }

    // SMTP — Versand
    [Column("smtp_host")]
    public string SmtpHost { get => smtpHost; set { smtpHost = value; OnPropertyChanged(nameof(SmtpHost)); } }
    [Column("smtp_port")]
    public int SmtpPort { get => smtpPort; set { smtpPort = value; OnPropertyChanged(nameof(SmtpPort)); } }
    [Column("smtp_ssl")]
    public bool SmtpEnableSsl { get => smtpEnableSsl; set { smtpEnableSsl = value; OnPropertyChanged(nameof(SmtpEnableSsl)); } }
    [Column("smtp_user")]
    public string SmtpUser { get => smtpUser; set { smtpUser = value; OnPropertyChanged(nameof(SmtpUser)); } }

    // IMAP — Empfang
    [Column("imap_host")]
    public string ImapHost { get => imapHost; set { imapHost = value; OnPropertyChanged(nameof(ImapHost)); } }
    [Column("imap_port")]
    public int ImapPort { get => imapPort; set { imapPort = value; OnPropertyChanged(nameof(ImapPort)); } }
    [Column("imap_ssl")]
    public bool ImapEnableSsl { get => imapEnableSsl; set { imapEnableSsl = value; OnPropertyChanged(nameof(ImapEnableSsl)); } }

    /// <summary>
    /// Stored independently of imapEnableSsl. Neither setter touches the other, so both columns are
    /// written exactly as set.
    /// </summary>
    private int imapSicherheit;

    [Column("imap_sicherheit")]
    public int ImapSicherheit { get => imapSicherheit; set { imapSicherheit = value; OnPropertyChanged(nameof(ImapSicherheit)); } }
    [Column("imap_user")]
    public string ImapUser { get => imapUser; set { imapUser = value; OnPropertyChanged(nameof(ImapUser)); } }
    [Column("posteingang_aktiv")]
    public bool PosteingangAktiv { get => posteingangAktiv; set { posteingangAktiv = value; OnPropertyChanged(nameof(PosteingangAktiv)); } }
    /// <summary>Kennung im Vault-Proxy. Das Passwort selbst liegt nie in dieser Datenbank.</summary>
    [Column("vault_ref")]
    public string VaultRef { get => vaultRef; set { vaultRef = value; OnPropertyChanged(nameof(VaultRef)); } }
    /// <summary>Ein Benutzer kann mehrere Konten haben — dieses Kennzeichen markiert das Standardkonto.</summary>
    [Column("ist_standard")]
    public bool IstStandard { get => istStandard; set { istStandard = value; OnPropertyChanged(nameof(IstStandard)); } }
    [Column("aktiv")]
    public bool Aktiv { get => aktiv; set { aktiv = value; OnPropertyChanged(nameof(Aktiv)); } }
    [Column("sortierung")]
    public int Sortierung { get => sortierung; set { sortierung = value; OnPropertyChanged(nameof(Sortierung)); } }
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => erstelltAm; set { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }
    [Column("geaendert_am")]
    public DateTime GeaendertAm { get => geaendertAm; set { geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } }

    // Anmeldung und Empfangsverfahren — Migration 332. Diese Spalten werden beim Insert
    // und Update nicht mitgeschickt.
    private int anmeldung;

    /// <summary>EmailAccountLogonMethod; 0 Benutzername/Kennwort, 1 Microsoft-OAuth2, 2 Google-OAuth2.</summary>
    [Column("anmeldung", NullValueHandling.Include, true, true)]
    public int Anmeldung { get => anmeldung; set { anmeldung = value; OnPropertyChanged(nameof(Anmeldung)); } }

    /// <summary>
    /// Like Anmeldung, this field and Pop3ServerTage are skipped on insert and update. Values
    /// assigned here are therefore not written when this model is saved, and they only reflect what
    /// was read.
    /// </summary>
    private int empfangProtokoll;

    /// <summary>EmailAccountReceiveProtocol; 0 IMAP, 1 POP3-Download-ohne-Server,
    /// 2 POP3-Server-behält-Tage.</summary>
    [Column("empfang_protokoll", NullValueHandling.Include, true, true)]
    public int EmpfangProtokoll { get => empfangProtokoll; set { empfangProtokoll = value; OnPropertyChanged(nameof(EmpfangProtokoll)); } }

    /// <summary>Tage, die der POP3-Server Kopien vorhält (Modus 2); sonst null.</summary>
    [Column("pop3_server_tage", NullValueHandling.Include, true, true)]
    public int? Pop3ServerTage { get => pop3ServerTage; set { pop3ServerTage = value; OnPropertyChanged(nameof(Pop3ServerTage)); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Fehlt Spalte anmeldung/empfang_protokoll/pop3_server_tage, weil die
/// OAuth-/POP3-Migration noch nicht in der Datenbank eingespielt ist, meldet die
/// Datenbank einen Spaltenfehler. Die Aktion wird dann mit diesem Hinweis
/// abgebrochen. Die ursprüngliche Meldung bleibt als Innenausnahme stehen.
/// </summary>
public sealed class EmailKontoVerbindungNichtVerfuegbarException : InvalidOperationException
{
    /// <summary>
    /// Exposed as a constant and passed as the message for every instance, so the shown text never
    /// depends on the inner exception.
    /// </summary>
    public const string Meldung =
        "Für Konten mit Microsoft- oder Google-Anmeldung und für POP3 braucht die Datenbank ein Update (Migration 332). Bitte Ihren Administrator, es einzuspielen. Konten mit Benutzername und Kennwort über IMAP laufen weiter.";

    /// <summary>
    /// innen is optional. When it is given, the original database error stays reachable through
    /// InnerException.
    /// </summary>
    public EmailKontoVerbindungNichtVerfuegbarException(Exception? innen = null)
        : base(Meldung, innen)
    {
    }

    /// <summary>Erkennt die Postgrest-Meldung, die auf eine fehlende Verbindungs-Spalte zeigt.</summary>
    public static bool IstFehlend(Exception ex) =>
        IstFehlend(BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <summary>
    /// Both conditions must hold: the text names one of the three connection columns, and it
    /// carries a column-not-found marker. For example, 'column anmeldung does not exist' yields
    /// true. 'PGRST204' about another column yields false, and so does 'anmeldung: timeout'.
    /// </summary>
    public static bool IstFehlend(string? text)
    {
        // Null, empty or whitespace-only text is never classified as a missing column.
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Column names are found by case-insensitive substring search, so any text that contains
        // one of these names counts, including a longer column name that embeds it.
        bool betrifftSpalte = text.Contains("anmeldung", StringComparison.OrdinalIgnoreCase)
            || text.Contains("empfang_protokoll", StringComparison.OrdinalIgnoreCase)
            || text.Contains("pop3_server_tage", StringComparison.OrdinalIgnoreCase);
        // Checking the column names first keeps missing-column errors about unrelated columns out
        // of this classification.
        if (!betrifftSpalte) return false;
        // PGRST204 is the Postgrest code for a column absent from its schema cache, and 42703 is
        // the PostgreSQL undefined-column SQLSTATE. The codes must match case exactly, while the
        // phrases, in English and German wording, ignore case.
        return text.Contains("PGRST204", StringComparison.Ordinal)
               || text.Contains("42703", StringComparison.Ordinal)
               || text.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
               || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase);
    }
}
#endregion

#region EmailEmpfaengerStatus

/// <summary>
/// Zustellstatus je Empfänger einer versendeten E-Mail.
/// </summary>
[Table("EmailEmpfaengerStatus")]
public class EmailEmpfaengerStatusModel : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firmaId;
    private int sendLogId;
    /// <summary>
    /// These strings have no initializer and start as null. Empfaenger, Typ and status do start
    /// with values, so a new record reports To and Versendet before anything is assigned.
    /// </summary>
    private string smtpStatusCode;
    private string diagnoseText;
    private int? bounceEmailId;
    private string providerEventId;
    /// <summary>
    /// versendetAt starts at DateTime.MinValue until assigned, while letzterEventAt stays null
    /// until an event time is set.
    /// </summary>
    private DateTime versendetAt;
    private DateTime? letzterEventAt;
    private string empfaenger = "";
    private string typ = "To";
    private string status = "Versendet";

    [PrimaryKey("id", false)]
    public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    [Column("firma_id")]
    public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    [Column("send_log_id")]
    public int SendLogId { get => sendLogId; set { sendLogId = value; OnPropertyChanged(nameof(SendLogId)); } }

    [Column("empfaenger")]
    public string Empfaenger { get => empfaenger; set { empfaenger = value; OnPropertyChanged(nameof(Empfaenger)); } }

    [Column("typ")]
    public string Typ { get => typ; set { typ = value; OnPropertyChanged(nameof(Typ)); } }

    /// <summary>
    /// The setter raises change events for both StatusRaw and Status, because Status is computed
    /// from the same field and bindings to it would otherwise show the old value.
    /// </summary>
    [Column("status")]
    public string StatusRaw { get => status; set { status = value; OnPropertyChanged(nameof(StatusRaw)); OnPropertyChanged(nameof(Status)); } }

    [Column("smtp_status_code")]
    public string SmtpStatusCode { get => smtpStatusCode; set { smtpStatusCode = value; OnPropertyChanged(nameof(SmtpStatusCode)); } }

    [Column("diagnose_text")]
    public string DiagnoseText { get => diagnoseText; set { diagnoseText = value; OnPropertyChanged(nameof(DiagnoseText)); } }

    [Column("bounce_email_id")]
    public int? BounceEmailId { get => bounceEmailId; set { bounceEmailId = value; OnPropertyChanged(nameof(BounceEmailId)); } }

    [Column("provider_event_id")]
    public string ProviderEventId { get => providerEventId; set { providerEventId = value; OnPropertyChanged(nameof(ProviderEventId)); } }

    [Column("versendet_at")]
    public DateTime VersendetAt { get => versendetAt; set { versendetAt = value; OnPropertyChanged(nameof(VersendetAt)); } }

    [Column("letzter_event_at")]
    public DateTime? LetzterEventAt { get => letzterEventAt; set { letzterEventAt = value; OnPropertyChanged(nameof(LetzterEventAt)); } }

    /// <summary>
    /// JsonIgnore keeps this enum view out of the serialized JSON, so only the status column string
    /// is exchanged with the database.
    /// </summary>
    [JsonIgnore]
    public EmailEmpfaengerZustellStatus Status
    {
        // Parsing ignores case, and null, empty or unrecognised text falls back to Versendet
        // instead of throwing. For example, 'versendet' maps to Versendet. Enum.TryParse also
        // accepts numeric text, so '7' parses even when 7 is not a defined member.
        get => Enum.TryParse<EmailEmpfaengerZustellStatus>(status, true, out var parsed) ? parsed : EmailEmpfaengerZustellStatus.Versendet;
        // Writing goes through StatusRaw with the member name from ToString. The column therefore
        // stores the name, and both change events fire.
        set => StatusRaw = value.ToString();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
#endregion

#region EmailGruppe

/// <summary>
/// One row of EmailGroup. name starts as null rather than empty, and createdAt starts at
/// DateTime.MinValue until a row or a caller sets it.
/// </summary>
[Table("EmailGroup")]
public class EmailGroupModel : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firmaId;
    private string name;
    private int sortOrder;
    /// <summary>
    /// Nullable, so a row without a parent maps to null rather than 0.
    /// </summary>
    private int? parentId;
    private DateTime createdAt;

    [PrimaryKey("id", false)]
    public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    [Column("firma_id")]
    public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    [Column("name")]
    public string Name { get => name; set { name = value; OnPropertyChanged(nameof(Name)); } }

    [Column("sort_order")]
    public int SortOrder { get => sortOrder; set { sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }

    [Column("parent_id")]
    public int? ParentId { get => parentId; set { parentId = value; OnPropertyChanged(nameof(ParentId)); } }

    [Column("created_at")]
    public DateTime CreatedAt { get => createdAt; set { createdAt = value; OnPropertyChanged(nameof(CreatedAt)); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// One row of EmailFolderColor, holding a company id, an account id, a folder path and a colour
/// key. folderPath and colorKey start as null, and updatedAt starts at DateTime.MinValue.
/// </summary>
[Table("EmailFolderColor")]
public class EmailFolderColorModel : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firmaId;
    private int kontoId;
    private string folderPath;
    private string colorKey;
    private DateTime updatedAt;

    [PrimaryKey("id", false)]
    public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

    [Column("firma_id")]
    public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    [Column("konto_id")]
    public int KontoId { get => kontoId; set { kontoId = value; OnPropertyChanged(nameof(KontoId)); } }

    [Column("folder_path")]
    public string FolderPath { get => folderPath; set { folderPath = value; OnPropertyChanged(nameof(FolderPath)); } }

    [Column("color_key")]
    public string ColorKey { get => colorKey; set { colorKey = value; OnPropertyChanged(nameof(ColorKey)); } }

    [Column("updated_at")]
    public DateTime UpdatedAt { get => updatedAt; set { updatedAt = value; OnPropertyChanged(nameof(UpdatedAt)); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
#endregion
