/*
 * Maps a row of the Email_Konten table to a Postgrest model holding the SMTP and IMAP connection
 * settings, display data and flags of one email account. Setters store the value and raise
 * PropertyChanged with their own name. Field initializers give a new, unsaved account usable
 * defaults: empty strings instead of null, the usual ports, SSL on, active, and creation and
 * change times taken at construction. Values loaded from the table replace these defaults through
 * the same setters.
 */
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>
/// E-Mail-Konto (TABLE:Email_Konten).
/// </summary>
[Supabase.Postgrest.Attributes.Table("Email_Konten")]
public class EmailKonto : BaseModel, INotifyPropertyChanged
{
	private int id;
	/// <summary>
	/// The false argument keeps the id out of insert payloads.
	/// </summary>
	[PrimaryKey("id", false)] public int Id { get => id; set { id = value; OnPropertyChanged(nameof(Id)); } }

	private int firmaId;
	[Column("firma_id")] public int FirmaId { get => firmaId; set { firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

	/// <summary>
	/// Nullable, so an account row can exist without any user id.
	/// </summary>
	private Guid? benutzerId;
	[Column("benutzer_id")] public Guid? BenutzerId { get => benutzerId; set { benutzerId = value; OnPropertyChanged(nameof(BenutzerId)); } }

	private int typ;
	[Column("typ")] public int Typ { get => typ; set { typ = value; OnPropertyChanged(nameof(Typ)); } }

	private string anzeigeName = "";
	[Column("anzeige_name")] public string AnzeigeName { get => anzeigeName; set { anzeigeName = value; OnPropertyChanged(nameof(AnzeigeName)); } }

	private string emailAdresse = "";
	[Column("email_adresse")] public string EmailAdresse { get => emailAdresse; set { emailAdresse = value; OnPropertyChanged(nameof(EmailAdresse)); } }

	private string smtpHost = "";
	[Column("smtp_host")] public string SmtpHost { get => smtpHost; set { smtpHost = value; OnPropertyChanged(nameof(SmtpHost)); } }

	/// <summary>
	/// Defaults to 587, the standard SMTP submission port, with SSL enabled below.
	/// </summary>
	private int smtpPort = 587;
	[Column("smtp_port")] public int SmtpPort { get => smtpPort; set { smtpPort = value; OnPropertyChanged(nameof(SmtpPort)); } }

	private bool smtpEnableSsl = true;
	[Column("smtp_ssl")] public bool SmtpEnableSsl { get => smtpEnableSsl; set { smtpEnableSsl = value; OnPropertyChanged(nameof(SmtpEnableSsl)); } }

	private string smtpUser = "";
	[Column("smtp_user")] public string SmtpUser { get => smtpUser; set { smtpUser = value; OnPropertyChanged(nameof(SmtpUser)); } }

	private string imapHost = "";
	[Column("imap_host")] public string ImapHost { get => imapHost; set { imapHost = value; OnPropertyChanged(nameof(ImapHost)); } }

	/// <summary>
	/// Defaults to 993, the standard port for IMAP over TLS.
	/// </summary>
	private int imapPort = 993;
	[Column("imap_port")] public int ImapPort { get => imapPort; set { imapPort = value; OnPropertyChanged(nameof(ImapPort)); } }

	private bool imapEnableSsl = true;
	[Column("imap_ssl")] public bool ImapEnableSsl { get => imapEnableSsl; set { imapEnableSsl = value; OnPropertyChanged(nameof(ImapEnableSsl)); } }

	/// <summary>
	/// Stored as a plain int next to the ImapEnableSsl flag. The two values are kept separately,
	/// and nothing in this class keeps them consistent.
	/// </summary>
	private int imapSicherheit;
	[Column("imap_sicherheit")] public int ImapSicherheit { get => imapSicherheit; set { imapSicherheit = value; OnPropertyChanged(nameof(ImapSicherheit)); } }

	private string imapUser = "";
	[Column("imap_user")] public string ImapUser { get => imapUser; set { imapUser = value; OnPropertyChanged(nameof(ImapUser)); } }

	private bool posteingangAktiv = true;
	[Column("posteingang_aktiv")] public bool PosteingangAktiv { get => posteingangAktiv; set { posteingangAktiv = value; OnPropertyChanged(nameof(PosteingangAktiv)); } }

	/// <summary>
	/// No password is among the mapped properties. The account carries only this reference string,
	/// which starts empty.
	/// </summary>
	private string vaultRef = "";
	[Column("vault_ref")] public string VaultRef { get => vaultRef; set { vaultRef = value; OnPropertyChanged(nameof(VaultRef)); } }

	/// <summary>
	/// No code in this class limits how many accounts can have this flag set.
	/// </summary>
	private bool istStandard;
	[Column("ist_standard")] public bool IstStandard { get => istStandard; set { istStandard = value; OnPropertyChanged(nameof(IstStandard)); } }

	private bool aktiv = true;
	[Column("aktiv")] public bool Aktiv { get => aktiv; set { aktiv = value; OnPropertyChanged(nameof(Aktiv)); } }

	private int sortierung;
	[Column("sortierung")] public int Sortierung { get => sortierung; set { sortierung = value; OnPropertyChanged(nameof(Sortierung)); } }

	/// <summary>
	/// Both timestamps are set to UTC at object construction. GeaendertAm is not refreshed when
	/// other properties change, so code that saves edits must set it itself.
	/// </summary>
	private DateTime erstelltAm = DateTime.UtcNow;
	[Column("erstellt_am")] public DateTime ErstelltAm { get => erstelltAm; set { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

	private DateTime geaendertAm = DateTime.UtcNow;
	[Column("geaendert_am")] public DateTime GeaendertAm { get => geaendertAm; set { geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } }

	/// <summary>
	/// Raised by every property setter with that property's name.
	/// </summary>
	public event PropertyChangedEventHandler PropertyChanged;
	protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
