/*
 * Holds one set of mail settings: a UseBribeRio switch, SMTP and IMAP host, port, user, password
 * and SSL flags, a sender name and address, a local archive path, an integer Anmeldung and an AI
 * analysis switch. Every setter compares before assigning and raises PropertyChanged under its own
 * property name.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.ComponentModel;

namespace BribeRio.SharedModels;

public class EmailConfig : INotifyPropertyChanged
{
    /// <summary>
    /// UseBribeRio and KiAnalyseAktiv both start as true, so a freshly created object has them
    /// enabled.
    /// </summary>
    private bool useBribeRio = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call OnPropertyChanged()
    /// without arguments.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public bool UseBribeRio { get => useBribeRio; set { if (useBribeRio != value) { useBribeRio = value; OnPropertyChanged(); } } }
    /// <summary>
    /// String settings have no initializer and stay null until they are assigned.
    /// </summary>
    private string fromDisplayName;
    public string FromDisplayName { get => fromDisplayName; set { if (fromDisplayName != value) { fromDisplayName = value; OnPropertyChanged(); } } }
    private string smtpHost;
    /// <summary>
    /// The default ports are 587 for SMTP and 993 for IMAP, with SSL on for both.
    /// </summary>
    private int smtpPort = 587;
    private bool enableSsl = true;
    public string SmtpHost { get => smtpHost; set { if (smtpHost != value) { smtpHost = value; OnPropertyChanged(); } } }
    public int SmtpPort { get => smtpPort; set { if (smtpPort != value) { smtpPort = value; OnPropertyChanged(); } } }
    public bool EnableSsl { get => enableSsl; set { if (enableSsl != value) { enableSsl = value; OnPropertyChanged(); } } }

    private string smtpUser;
    private string fromAddress;
    public string SmtpUser { get => smtpUser; set { if (smtpUser != value) { smtpUser = value; OnPropertyChanged(); } } }
    public string FromAddress { get => fromAddress; set { if (fromAddress != value) { fromAddress = value; OnPropertyChanged(); } } }

    private string smtpPassword;
    private string imapHost;
    private int imapPort = 993;
    private bool imapEnableSsl = true;
    private string imapUser;
    private string imapPassword;
    /// <summary>
    /// Both passwords carry System.Text.Json's JsonIgnore, so they are left out when this object is
    /// serialized with that library.
    /// </summary>
    [JsonIgnore] public string SmtpPassword { get => smtpPassword; set { if (smtpPassword != value) { smtpPassword = value; OnPropertyChanged(); } } }
    public string ImapHost { get => imapHost; set { if (imapHost != value) { imapHost = value; OnPropertyChanged(); } } }
    public int ImapPort { get => imapPort; set { if (imapPort != value) { imapPort = value; OnPropertyChanged(); } } }
    public bool ImapEnableSsl { get => imapEnableSsl; set { if (imapEnableSsl != value) { imapEnableSsl = value; OnPropertyChanged(); } } }
    public string ImapUser { get => imapUser; set { if (imapUser != value) { imapUser = value; OnPropertyChanged(); } } }
    [JsonIgnore] public string ImapPassword { get => imapPassword; set { if (imapPassword != value) { imapPassword = value; OnPropertyChanged(); } } }

    private string localArchivePath;
    public string LocalArchivePath { get => localArchivePath; set { if (localArchivePath != value) { localArchivePath = value; OnPropertyChanged(); } } }

    private int anmeldung;
    public int Anmeldung { get => anmeldung; set { if (anmeldung != value) { anmeldung = value; OnPropertyChanged(); } } }

    private bool kiAnalyseAktiv = true;
    public bool KiAnalyseAktiv { get => kiAnalyseAktiv; set { if (kiAnalyseAktiv != value) { kiAnalyseAktiv = value; OnPropertyChanged(); } } }
}
