using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using BribeRio.Database.Services;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.ViewModels.Einrichtung;
using BribeRio.SharedModels;

namespace BribeRio.Installer;

/// <summary>Wo die Einrichtung steht: Startseite, Lauf, Fehler oder fertig.</summary>
public enum EinrichtungsPhase { Start, Laeuft, Fehler, Fertig }

/// <summary>
/// Das ViewModel des Hauptfensters: Einrichtung (Startseite, Lauf, Fertig) und Verwaltung
/// (App, Guard, Recovery, Schnittstelle). Ein Vorgang zur Zeit (<see cref="BeginOperation"/>).
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>Ein HttpClient für alle Downloads des Installers.</summary>
    public static HttpClient SharedHttp { get; } = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Der Programmordner von BribeRio.</summary>
    public static string TargetDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BribeRio");

    public static string MainAppPath { get; } = Path.Combine(TargetDirectory, "BribeRio.exe");

    /// <summary>Der Eintrag „neuen SQL Server anlegen“ in der Liste der gefundenen Instanzen.</summary>
    public static SqlInstanceInfo NewServerSentinel { get; } = new() { ServerName = ".", InstanceName = Deinstallation.PlatzhalterInstanz };

    /// <summary>Ein Textbaustein in der gewählten Sprache.
    /// Ein Schlüssel, der auf "." endet, bekommt die Mehrzahlform seiner Zahl angehängt (Eins, Wenige, Viele).</summary>
    public static string Text(TextBaustein baustein)
    {
        var sprache = InstallerSprache.Instanz;
        var schluessel = baustein.Schluessel.EndsWith('.') && baustein.Werte is [int zahl, ..]
            ? baustein.Schluessel + LaufTexte.Mehrzahl(zahl, sprache.Sprache)
            : baustein.Schluessel;
        return sprache.F(schluessel, baustein.Werte);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<StartHindernis>? StartHindernisZeigen;

    private CancellationTokenSource? _vorgang;
    private bool _isBusy;
    private string _vorgangsText = "";
    private EinrichtungsPhase _phase;
    private bool _expertSichtbar, _pruefungOffen, _startWasOffen, _installerTestResultVisible, _mitClaudeSteuerung;
    private string _pruefungKopfText = "";
    private RecoveryFeedErgebnis _recoveryFeed = RecoveryFeedErgebnis.NichtGeprueft;
    private RecoveryStand? _recoveryStand;
    private SchnittstelleStand? _schnittstelleStand;
    private VersionDesktopModel? _geladenerFeed;
    /// <summary>Wie die einmal berechneten Texte entstehen; ein Sprachwechsel berechnet sie damit neu.</summary>
    private readonly Dictionary<string, Action> _neuBeiSprache = new();

    public MainViewModel()
    {
        InstallerSprache.Instanz.PropertyChanged += (_, _) =>
        {
            foreach (var neu in _neuBeiSprache.Values) neu();
            Melde(nameof(GuardTexte));
            Melde(nameof(RecoveryTexte));
            Melde(nameof(SchnittstelleTexte));
            ZeitAnzeigeAktualisieren();
            foreach (var schritt in LaufSchritte) schritt.SpracheGewechselt();
            foreach (var rueckmeldung in new[] { AppRueckmeldung, GuardRueckmeldung, RecoveryRueckmeldung, SchnittstelleRueckmeldung, ClaudeRueckmeldung, Fehler })
                rueckmeldung.SpracheGewechselt();
        };
    }

    // ── Vorgänge ──

    public bool IsBusy { get => _isBusy; private set { if (Setze(ref _isBusy, value)) { Melde(nameof(IsNotBusy)); Melde(nameof(FussBalkenSichtbar)); } } }
    public bool IsNotBusy => !_isBusy;

    /// <summary>Der Satz zum laufenden Vorgang (Fußleiste).</summary>
    public string VorgangsText { get => _vorgangsText; private set => Setze(ref _vorgangsText, value); }

    /// <summary>Die Fußleiste zeigt ihren Balken, solange ein Vorgang läuft.</summary>
    public bool FussBalkenSichtbar => _isBusy;

    /// <param name="schluessel">Der Schlüssel des Satzes in der Fußleiste; der Satz folgt einem Sprachwechsel.</param>
    public CancellationToken BeginOperation(string schluessel)
    {
        _vorgang?.Dispose();
        _vorgang = new CancellationTokenSource();
        InSprache(nameof(VorgangsText), () => VorgangsText = InstallerSprache.Instanz.T(schluessel));
        IsBusy = true;
        return _vorgang.Token;
    }

    public void EndOperation()
    {
        IsBusy = false;
        _neuBeiSprache.Remove(nameof(VorgangsText));
        VorgangsText = "";
    }

    /// <summary>Bricht den laufenden Vorgang ab.</summary>
    public void CancelOperation() => _vorgang?.Cancel();

    // ── Einrichtung ──

    public EinrichtungsPhase Phase { get => _phase; set => Setze(ref _phase, value); }
    /// <summary>Der Verwaltungsreiter statt der Einrichtung.</summary>
    public bool VerwaltungSichtbar { get; set { field = value; Melde(); } }
    public EinrichtungsUmfang Umfang { get; set; } = EinrichtungsUmfang.Komplett;
    /// <summary>Der laufende Einrichtungsablauf; seine Schritte erscheinen als <see cref="LaufSchritte"/>.</summary>
    public EinrichtungsAblauf? Ablauf
    {
        get;
        set
        {
            foreach (var alt in LaufSchritte) alt.Abmelden();
            LaufSchritte.Clear();
            field = value;
            if (value is not null)
                foreach (var schritt in value.Schritte)
                {
                    var anzeige = new LaufSchrittAnzeige(schritt, () => DateTime.Now);
                    anzeige.Geaendert += SatzNachziehen;
                    LaufSchritte.Add(anzeige);
                }
            Melde();
        }
    }

    /// <summary>Der Satz zum laufenden Schritt; beim Laden mit Menge, Tempo und Restzeit.</summary>
    public string LaufSatz { get; private set { field = value; Melde(); } } = "";

    private void SatzNachziehen(LaufSchrittAnzeige anzeige)
    {
        if (anzeige.Schritt.Status is EinrichtungsSchrittStatus.Ausstehend or EinrichtungsSchrittStatus.Uebersprungen) return;
        InSprache(nameof(LaufSatz), () => LaufSatz = anzeige.Schritt.Transfer is { } transfer
            ? anzeige.Vorlesetext + " · " + TransferText.Zeile(transfer)
            : anzeige.Vorlesetext);
    }

    /// <summary>Setzt einen berechneten Text (<paramref name="setzen"/>) und setzt ihn nach jedem Sprachwechsel neu, wie die Schrittzeilen.</summary>
    public void InSprache(string name, Action setzen)
    {
        _neuBeiSprache[name] = setzen;
        setzen();
    }

    /// <summary>Die Fehlerkarte des gescheiterten Laufs.</summary>
    public Rueckmeldung Fehler { get; } = new();
    /// <summary>Die Zeilen der Fertig-Seite (Dauer, Neustart, BribeRio für Claude).</summary>
    public string FertigText { get; set { field = value; Melde(); } } = "";
    /// <summary>„Was wird gemacht?“: Menge und Dauer des gewählten Umfangs.</summary>
    public string StartWasText { get; set { field = value; Melde(); } } = "";
    /// <summary>
    /// Der Lauf richtet SQL Server Express ein, die Startseite nennt es mit seinen Lizenzbedingungen: bei „Komplett“ mit
    /// dem neuen Server der Experteneinstellungen, ohne Wahl dort, wenn kein SQL Server gefunden ist.
    /// </summary>
    public bool SqlWirdEingerichtet => SqlUmfangKomplett
        && (ExpertSichtbar && GewaehlteInstanz is { } wahl ? wahl.InstanceName == NewServerSentinel.InstanceName : !SqlServerGefunden);
    /// <summary>Die Startseite: „Komplett“ gewählt, und ob eine gespeicherte Verbindung oder ein lokaler SQL Server da ist.</summary>
    public bool SqlUmfangKomplett { get; set { field = value; Melde(); Melde(nameof(SqlWirdEingerichtet)); } }
    public bool SqlServerGefunden { get; set { field = value; Melde(); Melde(nameof(SqlWirdEingerichtet)); } }
    /// <summary>Die Punkte der System-Vorprüfung.</summary>
    public IReadOnlyList<PruefPunktAnzeige> PruefPunkte { get; set { field = value; Melde(); } } = [];

    public System.Collections.ObjectModel.ObservableCollection<LaufSchrittAnzeige> LaufSchritte { get; } = new();
    public bool ExpertSichtbar { get => _expertSichtbar; set { if (Setze(ref _expertSichtbar, value)) Melde(nameof(SqlWirdEingerichtet)); } }
    public bool PruefungOffen { get => _pruefungOffen; set => Setze(ref _pruefungOffen, value); }
    public bool StartWasOffen { get => _startWasOffen; set => Setze(ref _startWasOffen, value); }
    public bool InstallerTestResultVisible { get => _installerTestResultVisible; set => Setze(ref _installerTestResultVisible, value); }
    public string PruefungKopfText { get => _pruefungKopfText; set => Setze(ref _pruefungKopfText, value); }

    /// <summary>Die Hinweisstreifen im Kopf: das Angebot wird abgefragt, der Update-Dienst ist nicht erreichbar, die Einrichtung wurde gestoppt.</summary>
    public bool InitHinweisSichtbar { get; set { field = value; Melde(); } }
    public bool OfflineHinweisSichtbar { get; set { field = value; Melde(); } }
    public bool GestopptHinweisSichtbar { get; set { field = value; Melde(); } }

    /// <summary>Meldet der Startseite, was den Start aufhält.</summary>
    public void HindernisZeigen(StartHindernis hindernis) => StartHindernisZeigen?.Invoke(this, hindernis);

    // ── SQL und Versionen ──

    public string DatenbankName { get; set { field = value; Melde(); } } = "BribeRio";
    public string InstallerSqlUsername { get; set; } = "";
    public string InstallerSqlPassword { get; set; } = "";
    /// <summary>Die Anmeldung der Experten-Karte: „Windows“ oder „SqlLogin“.</summary>
    public string Anmeldeart { get; set; } = "Windows";
    public IReadOnlyList<AuthModus> Anmeldearten { get; } =
        [new("Windows", "Start.Sql.Anmeldung.Windows"), new("SqlLogin", "Start.Sql.Anmeldung.SqlLogin")];
    /// <summary>Die Instanzen der Experten-Karte (gefundene und „neuen SQL Server einrichten“) und die gewählte.</summary>
    public System.Collections.ObjectModel.ObservableCollection<SqlInstanceInfo> SqlInstanzen { get; } = new();
    public SqlInstanceInfo? GewaehlteInstanz { get; set { field = value; Melde(); Melde(nameof(SqlWirdEingerichtet)); } }

    /// <summary>Die Zugangsdaten des Installers (SQL-Login) zur gegebenen Instanz; <paramref name="ordner"/> wie bei <see cref="BekannterDatenbankName"/>.</summary>
    public SqlServerConnectionOptions BuildInstallerOptions(string dataSource, string? ordner = null) => new()
    {
        DataSource = dataSource,
        DatabaseName = BekannterDatenbankName(ordner),
        AuthMode = Anmeldeart != "SqlLogin" || string.IsNullOrWhiteSpace(InstallerSqlUsername) ? SqlAuthMode.Windows : SqlAuthMode.SqlLogin,
        Username = InstallerSqlUsername,
        Password = InstallerSqlPassword,
        ConnectTimeout = 10
    };

    /// <summary>Der Name der Datenbank: aus der gespeicherten Verbindung (local_sql.json in <paramref name="ordner"/>, ohne: im Datenordner), sonst der eingegebene.</summary>
    public string BekannterDatenbankName(string? ordner = null)
    {
        var gespeichert = VerwaltungsRegeln.GespeicherteVerbindungLesen(ordner);
        if (gespeichert is not null)
        {
            try { return SqlServerConnectionService.ParseConnectionString(gespeichert.ConnectionString).DatabaseName; }
            catch (ArgumentException) { }
        }
        return DatenbankName;
    }

    /// <summary>Der Pfad des abgelegten Installers (für Verknüpfung und Apps-Eintrag).</summary>
    public string InstallerPfad { get; set; } = "";
    public bool MitClaude { get; set; }
    public bool MitClaudeSteuerung { get => _mitClaudeSteuerung; set => Setze(ref _mitClaudeSteuerung, value); }

    /// <summary>Das Angebot des Update-Dienstes, soweit geladen.</summary>
    public VersionDesktopModel? GeladenerFeed { get => _geladenerFeed; set { if (Setze(ref _geladenerFeed, value)) Melde(nameof(VersionModel)); } }
    public VersionDesktopModel? VersionModel => _geladenerFeed;

    // ── Verwaltung ──

    public Rueckmeldung AppRueckmeldung { get; } = new();
    public Rueckmeldung GuardRueckmeldung { get; } = new();
    public Rueckmeldung RecoveryRueckmeldung { get; } = new();
    public Rueckmeldung SchnittstelleRueckmeldung { get; } = new();
    public Rueckmeldung ClaudeRueckmeldung { get; } = new();
    public VorgangsFortschritt FortschrittApp { get; } = new();
    /// <summary>Der Stand der installierten App zum Angebot (App-Karte).</summary>
    public AppStand AppStand { get; set { field = value; Melde(); } } = AppStand.Laedt;
    public VorgangsFortschritt FortschrittGuard { get; } = new();
    public VorgangsFortschritt FortschrittRecovery { get; } = new();

    public GuardStand? GuardStand { get; set { field = value; Melde(); Melde(nameof(GuardTexte)); } }
    public GuardFeedErgebnis? GuardFeed { get; set { field = value; Melde(); } }
    public RecoveryFeedErgebnis RecoveryFeed { get => _recoveryFeed; set => Setze(ref _recoveryFeed, value ?? RecoveryFeedErgebnis.NichtGeprueft); }
    public RecoveryStand? RecoveryStand { get => _recoveryStand; set { if (Setze(ref _recoveryStand, value)) Melde(nameof(RecoveryTexte)); } }
    public SchnittstelleStand? SchnittstelleStand { get => _schnittstelleStand; set { if (Setze(ref _schnittstelleStand, value)) Melde(nameof(SchnittstelleTexte)); } }

    /// <summary>Pille, Status und Knöpfe der Kacheln in der gewählten Sprache.</summary>
    public GuardAnzeigeTexte GuardTexte => GuardAnzeige.Berechne(GuardStand, InstallerSprache.Instanz);
    public RecoveryAnzeigeTexte RecoveryTexte => RecoveryAnzeige.Berechne(RecoveryStand, InstallerSprache.Instanz);
    public SchnittstelleAnzeigeTexte SchnittstelleTexte =>
        SchnittstelleAnzeige.Berechne(SchnittstelleStand, SchnittstelleKomponente.StandardOrdner, InstallerSprache.Instanz);
    public ClaudeAnzeigeZustand? ClaudeAnzeige { get; set { field = value; Melde(); } }

    /// <summary>Zeitangaben („vor 5 Minuten geprüft“) neu berechnen lassen.</summary>
    public void ZeitAnzeigeAktualisieren() => Melde(nameof(FeedGeladenText));
    public DateTime? FeedGeladenUm { get; set { field = value; Melde(); ZeitAnzeigeAktualisieren(); } }
    /// <summary>Wann das Angebot abgefragt wurde (App-Karte), relativ zu jetzt.</summary>
    public string FeedGeladenText => InstallerSprache.Instanz.F("Verwaltung.App.Abgefragt",
        VerwaltungsRegeln.RelativeZeit(FeedGeladenUm, DateTime.Now, InstallerSprache.Instanz));
    /// <summary>Die Fassung des laufenden Installers (Extras-Zeile).</summary>
    public string InstallerFassung { get; } = typeof(MainViewModel).Assembly.GetName().Version?.ToString() ?? "";

    private bool Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return false;
        feld = wert;
        Melde(name);
        return true;
    }

    private void Melde([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
