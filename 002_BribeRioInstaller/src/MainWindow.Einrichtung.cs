/*
 * Runs the installer's main window: on load it runs the system pre-check and then loads the
 * management view, and the setup button starts EinrichtungAsync. EinrichtungAsync checks the
 * database name and the pre-check, then hands an EinrichtungsAktionen bundle of step delegates to
 * an EinrichtungsAblauf that runs the steps. The delegates find or install SQL Server Express,
 * make sure the .NET 10 runtimes are present, download and install the app package, and create a
 * SQL login. All state shared between clicks lives in the view model _vm: the busy flag and token
 * from BeginOperation, the phase, the loaded feed and the current Ablauf. The setup run and the
 * Guard install each call BeginOperation and release it with EndOperation in a finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using BribeRio.Database.Services;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.ViewModels.Einrichtung;
using BribeRio.Installer.Views.Dialoge;
using BribeRio.Installer.Views.Gemeinsam;
using BribeRio.SharedModels;
using Microsoft.Data.SqlClient;

namespace BribeRio.Installer;

/// <summary>Das Hauptfenster: Aufbau, Einrichtung (Startseite → Lauf → Fertig) und die Helfer der Verwaltung.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The single store of state for setup and management; every handler here reads and writes
    /// through it.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>Nur darstellen: nichts auf dem Rechner wird abgefragt (für Bildschirmfotos und Tests der Oberfläche).</summary>
    private readonly bool _nurDarstellung;
    private RecoveryKomponente? _recovery;
    private SchnittstelleKomponente? _schnittstelle;
    /// <summary>
    /// Backing field of the Guard property; stays null until Guard is first used.
    /// </summary>
    private GuardKomponente? _guard;
    /// <summary>
    /// Backing field of the Claude property; stays null until Claude is first used.
    /// </summary>
    private ClaudeKomponente? _claude;

    public MainWindow(MainViewModel vm, bool nurDarstellung = false)
    {
        _vm = vm;
        _nurDarstellung = nurDarstellung;
        InitializeComponent();
        // From here on the XAML bindings resolve against the view model passed in.
        DataContext = vm;
        InstallerDarstellung.TitelleisteFrueh(this);

        // Stopping goes to the view model's CancelOperation; a cancelled run ends in the
        // OperationCanceledException branch of EinrichtungAsync.
        Lauf.KnopfStoppen.Click += (_, _) => _vm.CancelOperation();
        // Retry runs EinrichtungAsync again, which keeps the existing Ablauf unless scope or the
        // Claude choice changed, so steps already done are not repeated.
        Lauf.KnopfErneut.Click += async (_, _) => await EinrichtungAsync();
        Lauf.KnopfProtokoll.Click += (_, _) => ProtokollAnsicht.FensterErzeugen(this, InstallerLogService.GetLogFilePath()).Show();
        // Startet BribeRio nicht, steht sein Pfad zum Kopieren da (unter einem fremden Konto mit diesem Grund).
        Fertig.KnopfStarten.Click += (_, _) =>
        {
            if (!ProzessStartHelfer.StarteOhneAdminToken(MainViewModel.MainAppPath, InstallerBenutzerKontext.Ermitteln()))
                OeffnenAnbieten.Anbieten(this, MainViewModel.MainAppPath);
        };
        Fertig.KnopfSchliessenHaupt.Click += (_, _) => Close();
        // The pre-check runs before management loading; both methods catch their own exceptions,
        // so a failing check does not stop the management view from loading.
        Loaded += async (_, _) => { await StartPruefenAsync(); await VerwaltungLadenAsync(); };
        // Changing the tile repeats the pre-check, because download size, duration and free-space
        // demand depend on the chosen scope.
        Start.KachelKomplett.Checked += async (_, _) => await StartPruefenAsync();
        Start.KachelArbeitsplatz.Checked += async (_, _) => await StartPruefenAsync();
        _vm.PropertyChanged += async (_, e) =>
        {
            // Instances are discovered only while the list is empty; the sentinel entry is always
            // appended, so the list is never empty after the first load, even if nothing was
            // found.
            if (e.PropertyName == nameof(MainViewModel.ExpertSichtbar) && _vm.ExpertSichtbar && _vm.SqlInstanzen.Count == 0)
                await InstanzenLadenAsync();
        };
        UhrStarten();
    }

    /// <summary>
    /// Created on first access via ??=, so every later access returns the same instance.
    /// </summary>
    private GuardKomponente Guard => _guard ??= new GuardKomponente();
    private ClaudeKomponente Claude => _claude ??= new ClaudeKomponente();

    /// <summary>
    /// Short helper that translates a key through the shared language instance; VwF also fills in
    /// format values.
    /// </summary>
    private static string VwT(string schluessel) => InstallerSprache.Instanz.T(schluessel);
    private static string VwF(string schluessel, params object?[] werte) => InstallerSprache.Instanz.F(schluessel, werte);

    /// <summary>Legt Text in die Zwischenablage; false, wenn sie belegt ist.</summary>
    public static bool InZwischenablage(string text)
    {
        // Up to three attempts, each failure followed by 50 ms of sleep, so a clipboard held by
        // another process costs at most about 150 ms before false is returned.
        for (int versuch = 0; versuch < 3; versuch++)
        {
            try { Clipboard.SetDataObject(text, true); return true; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(50); }
        }
        return false;
    }

    // ── Knöpfe ──

    private async void Einrichten_Click(object sender, RoutedEventArgs e) => await EinrichtungAsync();
    /// <summary>
    /// Toggles the management panel; no data is reloaded here.
    /// </summary>
    private void Verwaltung_Click(object sender, RoutedEventArgs e) => _vm.VerwaltungSichtbar = !_vm.VerwaltungSichtbar;
    private async void GuardEinspielen_Click(object sender, RoutedEventArgs e) => await GuardEinspielenAsync();
    private async void GuardStarten_Click(object sender, RoutedEventArgs e) => await GuardStartenAsync();
    private async void GuardEntfernen_Click(object sender, RoutedEventArgs e) => await GuardAbbauenAsync();
    /// <summary>
    /// Passes true only when the recovery state reports Installiert; a null RecoveryStand passes
    /// false.
    /// </summary>
    private async void RecoveryEinspielen_Click(object sender, RoutedEventArgs e) => await RecoveryEinspielenAsync(_vm.RecoveryStand is { Installiert: true });
    private async void RecoveryStarten_Click(object sender, RoutedEventArgs e) => await RecoveryStartenAsync();
    private async void RecoveryEntfernen_Click(object sender, RoutedEventArgs e) => await RecoveryAbbauenAsync();
    private async void SchnittstelleInstallieren_Click(object sender, RoutedEventArgs e) => await SchnittstelleInstallierenAsync();
    private void SchnittstelleEinrichtung_Click(object sender, RoutedEventArgs e) => SchnittstelleEinrichtungOeffnen();
    private async void SchnittstelleEntfernen_Click(object sender, RoutedEventArgs e) => await SchnittstelleAbbauenAsync();
    private void Protokoll_Click(object sender, RoutedEventArgs e) => ProtokollAnsicht.FensterErzeugen(this, InstallerLogService.GetLogFilePath()).Show();

    // ── Einrichtung ──

    private async Task EinrichtungAsync()
    {
        // A run already in progress ignores the click; BeginOperation right after makes the window
        // busy during the pre-check too.
        if (_vm.IsBusy) return;
        // Schon während der Vorprüfung beschäftigt: ein zweiter Klick startet keinen zweiten Lauf.
        var ct = _vm.BeginOperation("Lauf.Titel");
        try
        {
            // Ein ungültiger Datenbankname oder ein Blocker der Vorprüfung hält den Start auf der Startseite auf.
            var hindernis = DatenbankNameFehler.IstFehler(_vm.DatenbankName) ? StartHindernis.Datenbankname
                : await StartPruefenAsync() ? StartHindernis.Blocker : (StartHindernis?)null;
            // The name is checked first; the pre-check runs only for a valid name, and its true
            // result means a blocker. Only when both pass does hindernis stay null and the run
            // start.
            if (hindernis is { } h)
            {
                // Releases the busy state before returning to the start page, so the user can
                // correct the input and start again.
                _vm.EndOperation();
                _vm.Phase = EinrichtungsPhase.Start;
                // Uses |= so a panel that is already open stays open; it is only opened, never
                // closed, here.
                _vm.PruefungOffen |= h == StartHindernis.Blocker;
                _vm.ExpertSichtbar |= h == StartHindernis.Datenbankname;
                _vm.HindernisZeigen(h);
                return;
            }
            // Only a checked workstation tile gives NurProgramm; an unchecked or undetermined tile
            // gives Komplett.
            _vm.Umfang = Start.KachelArbeitsplatz.IsChecked == true ? EinrichtungsUmfang.NurProgramm : EinrichtungsUmfang.Komplett;
            _vm.Phase = EinrichtungsPhase.Laeuft;
            _vm.Fehler.Ausblenden();
            _vm.GestopptHinweisSichtbar = false;
            // Start time for the total duration shown on the finish page.
            var beginn = DateTime.Now;
            // Clears leftover work folders, passing a one-day span, before this run creates new
            // ones.
            ArbeitsOrdner.VerwaisteAufraeumen(TimeSpan.FromDays(1));
            // The feed is loaded at most once per window and shared with the management view; if
            // it stays null, the app step later fails with NichtVerfuegbar.
            _vm.GeladenerFeed ??= await BribeRio.SharedModels.Mcp.McpEinrichtung.FeedLadenAsync(MainViewModel.SharedHttp, ct);
            // The Ablauf calls these delegates step by step; ClaudeEinrichtenAsync is null when
            // Claude was not chosen.
            var aktionen = new EinrichtungsAktionen
            {
                SqlSuchenAsync = SqlSuchenAsync,
                SqlInstallierenAsync = SqlInstallierenAsync,
                DatenbankAnlegenAsync = async (ds, c) => await MitWartenAufDatenquelleAsync(ds, c),
                VerbindungSpeichernUndPruefenAsync = async (ds, c) => await SchreibenUndPruefenAsync(ds, c),
                LaufzeitSicherstellenAsync = LaufzeitSicherstellenAsync,
                AppInstallierenAsync = async (p, c) => await AppHerunterladenUndInstallierenAsync(p, c),
                VerknuepfungenAnlegenAsync = async c => await VerknuepfungenAnlegenAsync(c),
                ClaudeEinrichtenAsync = _vm.MitClaude ? async (p, c) => await ClaudeEinrichtenAsync(p, c) : null,
            };
            // Ein erneuter Lauf setzt den alten Ablauf fort (erledigte Schritte bleiben erledigt),
            // außer Umfang oder „mit Claude“ wurden seither geändert.
            if (_vm.Ablauf is null || _vm.Ablauf.Umfang != _vm.Umfang || _vm.Ablauf.MitClaude != _vm.MitClaude)
                _vm.Ablauf = new EinrichtungsAblauf(aktionen, _vm.Umfang, _vm.MitClaude) { VorabLaden = LaufzeitVorabAsync };
            // On false, the first step with status Fehler fills the error card; if no step has
            // that status, no card is filled but the phase still becomes Fehler.
            var ok = await _vm.Ablauf.AusfuehrenAsync(ct);
            if (ok) FertigZeigen(DateTime.Now - beginn);
            else if (_vm.Ablauf.Schritte.FirstOrDefault(s => s.Status == EinrichtungsSchrittStatus.Fehler) is { } schritt)
                FehlerZeigen(schritt.Schluessel, schritt.Detail);
            // The phase is set only after the finish text or the error card is ready, so the page
            // switches to finished content.
            _vm.Phase = ok ? EinrichtungsPhase.Fertig : EinrichtungsPhase.Fehler;
        }
        catch (OperationCanceledException)
        {
            // Uses the step marked with the cancel detail key as the step name; if there is none,
            // the step key is empty and only the message "abgebrochen" is interpreted.
            FehlerZeigen(_vm.Ablauf?.Schritte.FirstOrDefault(s => s.DetailSchluessel == "Dienste.Detail.Abgebrochen")?.Schluessel ?? "", "abgebrochen");
            _vm.Phase = EinrichtungsPhase.Fehler;
            _vm.GestopptHinweisSichtbar = true;
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged and shown without a step key, so FehlerDeutung
            // interprets them from the message alone.
            InstallerLogService.Error("Einrichtung fehlgeschlagen", ex);
            FehlerZeigen("", ex.Message);
            _vm.Phase = EinrichtungsPhase.Fehler;
        }
        finally
        {
            // Runs on every path, including after the early return for an obstacle.
            _vm.EndOperation();
        }
    }

    /// <summary>Die Fehlerkarte: Titel, Ursache und Lösung der Deutung, dazu Code und Meldung des Schritts.</summary>
    private void FehlerZeigen(string schritt, string meldung)
    {
        // FehlerDeutung maps step key and message to translation keys and a code; title and body
        // are passed as functions of the language object s, while the detail line stays the fixed
        // text "Code: meldung".
        var bild = FehlerDeutung.Deuten(schritt, meldung);
        _vm.Fehler.Zeigen(AnzeigeArt.Fehler, s => s.T(bild.TitelSchluessel),
            s => s.T(bild.UrsacheSchluessel) + " " + s.T(bild.LoesungSchluessel), bild.Code + ": " + meldung);
    }

    /// <summary>Die Fertig-Seite: Dauer, ein nötiger Neustart und der Hinweis zu BribeRio für Claude.</summary>
    private void FertigZeigen(TimeSpan dauer) => _vm.InSprache(nameof(_vm.FertigText), () =>
    {
        // Example: a successful run that needs a restart and has a Claude hint produces three
        // lines joined with Environment.NewLine: duration, restart note, Claude hint.
        var zeilen = new List<string> { MainViewModel.Text(LaufTexte.Gesamtdauer(dauer)) };
        // The ! is valid here because FertigZeigen is called only after the Ablauf finished
        // successfully.
        if (_vm.Ablauf!.NeustartNoetig) zeilen.Add(VwT("Lauf.Fertig.Neustart"));
        if (SchrittDetailDeutung.ClaudeHinweis(_vm.Ablauf.ClaudeHinweis) is { } claude) zeilen.Add(MainViewModel.Text(claude));
        _vm.FertigText = string.Join(Environment.NewLine, zeilen);
    });

    /// <summary>
    /// Die Startseite: Menge und Dauer des gewählten Umfangs und die System-Vorprüfung.
    /// True, wenn ein Blocker den Start aufhält.
    /// </summary>
    private async Task<bool> StartPruefenAsync()
    {
        // In display-only mode nothing is queried and no blocker is reported.
        if (_nurDarstellung) return false;
        try
        {
            // Reads the tile directly instead of _vm.Umfang, because the Checked handlers call
            // this before a run has set Umfang.
            var umfang = Start.KachelArbeitsplatz.IsChecked == true ? EinrichtungsUmfang.NurProgramm : EinrichtungsUmfang.Komplett;
            // SQL counts as found if a connection is stored or the local search lists any
            // instance; this lowers the download estimate from UmfangAngaben.
            _vm.SqlServerGefunden = HatGespeicherteVerbindung() || LokaleSqlSuche.Suchen(null).Instanzen.Count > 0;
            _vm.SqlUmfangKomplett = umfang == EinrichtungsUmfang.Komplett;
            var menge = UmfangAngaben.Fuer(umfang, _vm.SqlServerGefunden);
            // The text is built inside InSprache with the amount in MB and the minute range of the
            // scope.
            _vm.InSprache(nameof(_vm.StartWasText), () => _vm.StartWasText = VwF("Start.Was.Menge", menge.DownloadMb, menge.MinutenVon, menge.MinutenBis));
            var fakten = await SystemVorpruefung.LesenAsync(
                SystemPruefQuellen.Echt(MainViewModel.SharedHttp, MainViewModel.TargetDirectory), CancellationToken.None);
            _vm.InSprache(nameof(_vm.PruefPunkte), () =>
            {
                // Checks free space on the drive root of the target directory; the MB are
                // converted to bytes, for example 500 MB gives 500 * 1024 * 1024 = 524,288,000,
                // and 1024L keeps the product a long.
                _vm.PruefPunkte = SystemVorpruefung.Punkte(fakten, Path.GetPathRoot(MainViewModel.TargetDirectory) ?? "", menge.DownloadMb * 1024L * 1024);
                _vm.PruefungKopfText = SystemVorpruefung.Kopf(_vm.PruefPunkte);
            });
            return _vm.PruefPunkte.Any(p => p.Stufe == PruefStufe.Blocker);
        }
        catch (Exception ex)
        {
            // A pre-check that throws is logged and returns false, so it never blocks the start.
            InstallerLogService.Error("Systemprüfung nicht möglich", ex);
            return false;
        }
    }

    /// <summary>Die Experten-Karte: gefundene Instanzen (lokal und im Netz) und der Eintrag „neuen SQL Server einrichten“.</summary>
    private async Task InstanzenLadenAsync()
    {
        // Discovery runs on the thread pool and logs through InstallerLogService.Info; the
        // new-server sentinel is appended as the last entry.
        var gefunden = await Task.Run(() => SqlDiscoveryService.DiscoverInstancesAsync(true, InstallerLogService.Info));
        foreach (var instanz in gefunden.Append(MainViewModel.NewServerSentinel))
            _vm.SqlInstanzen.Add(instanz);
    }

    /// <summary>
    /// Order of the search: expert choice first, then the stored connection, then the local search.
    /// </summary>
    private async Task<SqlSuchErgebnis> SqlSuchenAsync(CancellationToken ct)
    {
        // In den Experteneinstellungen gewählt: diese Instanz, oder (neuer Server) keine, dann wird installiert.
        if (_vm.ExpertSichtbar && _vm.GewaehlteInstanz is { } wahl)
            return wahl.InstanceName == MainViewModel.NewServerSentinel.InstanceName
                ? new SqlSuchErgebnis(VwT("Start.Sql.Neu"), null, false)
                : new SqlSuchErgebnis(VwF("Lauf.Detail.Gefunden", wahl.DisplayName), wahl.DisplayName, false);
        // The known database name goes to the local search; its preferred instance is taken before
        // the first listed one.
        var db = _vm.BekannterDatenbankName();
        var gespeichert = VerwaltungsRegeln.GespeicherteVerbindungLesen();
        if (gespeichert is not null)
            return new SqlSuchErgebnis(VwF("Lauf.Detail.Gefunden", gespeichert.InstanceName), gespeichert.InstanceName, true);
        var befund = await Task.Run(() => LokaleSqlSuche.Suchen(db), ct);
        var instanz = befund.Bevorzugt ?? befund.Instanzen.FirstOrDefault();
        // No instance gives a result with a null data source and the KeinerGefunden text.
        if (instanz is null) return new SqlSuchErgebnis(VwT("Lauf.Detail.KeinerGefunden"), null, false);
        // Ein Instanzname wird zur lokalen Datenquelle (Standardinstanz: ".").
        if (!instanz.Contains('\\')) instanz = instanz.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + instanz;
        return new SqlSuchErgebnis(
            VwF(befund.BribeRioDatenbank ? "Lauf.Detail.GefundenMitDatenbank" : "Lauf.Detail.Gefunden", instanz),
            instanz, befund.BribeRioDatenbank);
    }

    /// <summary>
    /// SQL Server Express einrichten: das von Microsoft signierte Installationsprogramm laden, damit die
    /// Medien laden, sie entpacken und das Setup die Instanz SQLEXPRESS01 anlegen lassen.
    /// </summary>
    private async Task<SqlInstallErgebnis> SqlInstallierenAsync(IProgress<(string, double)> fortschritt, CancellationToken ct)
    {
        // A fresh work folder for this install only; the finally block removes it on every exit,
        // including early returns and exceptions.
        var ordner = ArbeitsOrdner.Neu();
        try
        {
            var bootstrapper = Path.Combine(ordner, "SqlExpressSetup.exe");
            await LadenAsync(StartAdressen.SqlSetup, bootstrapper, SchrittPhasen.SqlBootstrapper, "Dienste.Sql.Vorbereiten", null, fortschritt, null, ct);
            // The bootstrapper runs only after the signature check; a failing check returns its
            // reason and nothing is started.
            if (!SignaturPruefung.IstMicrosoftSigniert(bootstrapper, out var grund))
                return new SqlInstallErgebnis(false, grund, null, false);
            var medien = Directory.CreateDirectory(Path.Combine(ordner, "Medien")).FullName;
            SchrittMeldungen.Melden(fortschritt, SchrittMeldung.Satz("Dienste.App.Laden", SchrittPhasen.SqlMedien.Von));
            // Ergebnis turns the process exit code into a labelled result; any failure ends the
            // install before unpacking.
            var erg = SqlExpressSetup.Ergebnis("SQL Server Express (Medien)", await ProzessStartHelfer.AusfuehrenAsync(bootstrapper, SqlExpressSetup.MedienArgumente(medien), ct));
            if (!erg.Ok) return erg;
            SchrittKontext.NetzFrei();
            var setup = Path.Combine(ordner, "Setup");
            // The PhasenTakt scope brackets the unpack run; the unpacker is the first .exe in the
            // media folder, or the fixed file name if there is none.
            using (new PhasenTakt(fortschritt, "Dienste.Sql.Entpacken", SchrittPhasen.SqlEntpacken, SchrittPhasen.SqlEntpackenTypisch))
                erg = SqlExpressSetup.Ergebnis("SQL Server Express (Entpacken)", await ProzessStartHelfer.AusfuehrenAsync(
                    Directory.GetFiles(medien, "*.exe").FirstOrDefault() ?? Path.Combine(medien, "SQLEXPR_x64_ENU.exe"),
                    SqlExpressSetup.EntpackenArgumente(setup), ct));
            if (!erg.Ok) return erg;
            // The account context supplies the accounts that the setup receives as administrators.
            var lage = InstallerBenutzerKontext.Ermitteln();
            // Mit der SQL-Anmeldung der Experten-Karte nimmt die neue Instanz auch den SQL-Login an, den das Speichern anlegt.
            var saKennwort = _vm.BuildInstallerOptions(@".\" + SqlExpressSetup.Instanz).AuthMode == SqlAuthMode.SqlLogin
                ? SqlExpressSetup.SaKennwort() : null;
            // The process account and the session user are passed without empty entries and,
            // compared case-insensitively, without duplicates: the same account in both places
            // gives a single entry.
            using (new PhasenTakt(fortschritt, "Lauf.Detail.SqlSetupLaeuft", SchrittPhasen.SqlSetup, SchrittPhasen.SqlSetupTypisch))
                return SqlExpressSetup.Ergebnis("SQL Server Express (Setup)", await ProzessStartHelfer.AusfuehrenAsync(Path.Combine(setup, "setup.exe"),
                    SqlExpressSetup.SetupArgumente(new[] { lage.ProzessKonto, lage.Sitzungsbenutzer ?? "" }
                        .Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase), saKennwort), ct, saKennwort));
        }
        finally
        {
            ArbeitsOrdner.Entfernen(ordner);
        }
    }

    /// <summary>
    /// All required runtime packages except ASP.NET Core, filtered to those that IstPaketVorhanden
    /// does not report for version 10.
    /// </summary>
    private static List<DotNetPaket> FehlendeLaufzeiten() => DotNetLaufzeit.BenoetigtePakete
        .Where(p => p.FreigabeName != "Microsoft.AspNetCore.App" && !DotNetLaufzeitService.IstPaketVorhanden(p, 10)).ToList();

    /// <summary>Das Paket einer Laufzeit bei Microsoft und sein Platz im Arbeitsordner.</summary>
    private static string LaufzeitDatei(DotNetPaket p, bool adresse = false)
    {
        // Example: the WindowsDesktop package gives "windowsdesktop-runtime-win-x64.exe", any
        // other gives "dotnet-runtime-win-x64.exe"; the same name is used for the address and the
        // local file, so a pre-download is found later.
        var name = (p.FreigabeName == "Microsoft.WindowsDesktop.App" ? "windowsdesktop-runtime" : "dotnet-runtime") + "-win-x64.exe";
        return adresse ? StartAdressen.DotNetLaufzeit + name : Path.Combine(ArbeitsOrdner.Unterordner("Laufzeit"), name);
    }

    /// <summary>Der Vorab-Download: die fehlenden Laufzeiten, während Datenbank und Verbindung eingerichtet werden.</summary>
    private async Task LaufzeitVorabAsync(CancellationToken ct)
    {
        // Set before AusfuehrenAsync runs, so the ! holds while VorabLaden is running.
        var ablauf = _vm.Ablauf!;
        var melder = new Progress<TransferStand>(s => ablauf.VorabMelden(EinrichtungsAblauf.SchrittLaufzeit, s));
        // Downloads into the same path that LaufzeitSicherstellenAsync uses; since LadenAsync
        // skips existing files, the later step does not download again.
        foreach (var p in FehlendeLaufzeiten())
            await LadenAsync(LaufzeitDatei(p, true), LaufzeitDatei(p), default, "", null, null, melder, ct);
        // A closing report with zero bytes and fertig set marks the pre-download as finished.
        ablauf.VorabMelden(EinrichtungsAblauf.SchrittLaufzeit, new TransferStand(0, 0), fertig: true);
    }

    /// <summary>Stellt die .NET-Laufzeiten bereit, die BribeRio braucht (Version 10): fehlende laden, still installieren, neu prüfen.</summary>
    private async Task<(bool Ok, bool Neustart, string Meldung)> LaufzeitSicherstellenAsync(IProgress<(string, double)> fortschritt, CancellationToken ct)
    {
        // Waits for a running pre-download first; an exception from that task surfaces here.
        if (_vm.Ablauf?.VorabAufgabe is { } vorab) await vorab;
        // Evaluated only after waiting, so runtimes installed in the meantime are not installed
        // again.
        var fehlend = FehlendeLaufzeiten();
        var neustart = false;
        for (int i = 0; i < fehlend.Count; i++)
        {
            // The index within the missing packages picks this package's share of the step's
            // progress range.
            var paket = SchrittPhasen.LaufzeitPaket(i, fehlend.Count);
            var datei = LaufzeitDatei(fehlend[i]);
            // Returns immediately if the pre-download already left the file in place.
            await LadenAsync(LaufzeitDatei(fehlend[i], true), datei, SchrittPhasen.LaufzeitLaden(paket), "Dienste.Laufzeit.Laden", fehlend[i].Anzeige, fortschritt, null, ct);
            int code;
            using (new PhasenTakt(fortschritt, "Dienste.Laufzeit.Installieren", SchrittPhasen.LaufzeitInstallieren(paket),
                       SchrittPhasen.LaufzeitInstallierenTypisch, fehlend[i].Anzeige))
                code = await ProzessStartHelfer.AusfuehrenAsync(datei, "/install /quiet /norestart", ct);
            // The installer file is deleted after every run, whatever the exit code.
            File.Delete(datei);
            // Exit code 0 is success; codes that IstErfolgMitNeustart accepts also count as
            // success but set neustart; any other code ends the step with a message like
            // "<Anzeige> 10: Exitcode 1603".
            if (code != 0 && !FehlerDeutung.IstErfolgMitNeustart(code))
                return (false, neustart, $"{fehlend[i].Anzeige} 10: Exitcode {code}");
            neustart |= code != 0;
        }
        // A fresh check after installing; runtimes still missing are listed by name, separated by
        // commas.
        var noch = FehlendeLaufzeiten();
        return noch.Count == 0
            ? (true, neustart, "")
            : (false, neustart, VwF("Dienste.Laufzeit.Fehlt", string.Join(", ", noch.Select(p => p.Anzeige + " 10"))));
    }

    /// <summary>
    /// Lädt eine Datei über <see cref="BribeRio.SharedModels.Update.UpdateQuelle.LadeAsync"/> (Leerlauf-Frist, nur ganz
    /// angekommen); liegt sie schon vollständig da (Vorab), bleibt sie. Stand, Tempo und Restzeit gehen an die
    /// Transfer-Anzeige des Schritts, der Prozentwert in die Teilphase.
    /// </summary>
    private static async Task LadenAsync(string adresse, string datei, Teilphase phase, string schluessel, object? wert,
        IProgress<(string, double)>? fortschritt, IProgress<TransferStand>? transfer, CancellationToken ct)
    {
        // Any existing file at the target path ends the call at once.
        if (File.Exists(datei)) return;
        // Without a transfer reporter, the one from SchrittKontext is used.
        transfer ??= SchrittKontext.TransferMelder();
        var tempo = new TempoMesser();
        var rest = new RestzeitGlaettung();
        var uhr = Stopwatch.StartNew();
        await BribeRio.SharedModels.Update.UpdateQuelle.LadeAsync(MainViewModel.SharedHttp, adresse, datei, null, ct, bytes: (geladen, gesamt) =>
            {
                // Each byte report feeds the speed meter and the smoothed remaining time.
                tempo.Probe(uhr.Elapsed, geladen);
                transfer?.Report(new TransferStand(geladen, gesamt, tempo.BytesProSekunde,
                    rest.Melde(DateTime.Now, TempoMesser.Restzeit(geladen, gesamt, tempo.BytesProSekunde))));
                // Percent for the sub-phase: 25 MB of 100 MB gives 25.0, passed through phase.Bei;
                // an unknown total (0 or less) passes -1.
                SchrittMeldungen.Melden(fortschritt, SchrittMeldung.Satz(schluessel, phase.Bei(gesamt > 0 ? geladen * 100.0 / gesamt : -1), wert));
            });
    }

    /// <summary>Lädt die App aus dem Feed (Adresse und Prüfsumme des Feeds) und spielt sie ein.</summary>
    private async Task<(bool Ok, string Fehler)> AppHerunterladenUndInstallierenAsync(
        MainViewModel vm, IProgress<(string Satz, double Prozent)> fortschritt, CancellationToken ct)
    {
        // A missing feed, an empty URL or an address that IstErlaubt rejects ends the step with
        // NichtVerfuegbar before anything is downloaded.
        var feed = vm.GeladenerFeed;
        if (feed is null || string.IsNullOrWhiteSpace(feed.Url) || !BribeRio.SharedModels.Update.UpdateQuelle.IstErlaubt(feed.Url))
            return (false, VwT("Lauf.Detail.NichtVerfuegbar"));
        // Ein Paket des Feeds braucht seine Prüfsumme: "" passt zu keiner.
        return await AppLadenUndEinspielenAsync(feed.Url, feed.Sha256 ?? "", feed.Version, fortschritt, ct);
    }

    /// <summary>Lädt ein App-Paket und spielt es ein. Ohne Prüfsumme (null: ein Paket der eigenen Ablage,
    /// <see cref="VerwaltungsRegeln.VersionsUrl"/>) geht es ungeprüft durch.</summary>
    private async Task<(bool Ok, string Fehler)> AppLadenUndEinspielenAsync(string url, string? sha256, string? version,
        IProgress<(string Satz, double Prozent)> fortschritt, CancellationToken ct)
    {
        var ordner = ArbeitsOrdner.Neu();
        // The version goes into the file name; a null version gives "BribeRio_.zip".
        var zip = Path.Combine(ordner, $"BribeRio_{version}.zip");
        try
        {
            // Reports 0 % before the download so the display switches to this step at once.
            AppEinspielen.Laden(fortschritt, "Dienste.App.Vorbereiten", 0);
            var laden = new Progress<double>(p => AppEinspielen.Laden(fortschritt, "Dienste.App.Laden", p));
            await BribeRio.SharedModels.Update.UpdateQuelle.LadeAsync(MainViewModel.SharedHttp, url, zip, laden, ct);
            // With null the hash check is skipped; on a mismatch the zip is discarded and the
            // expected hash is returned in the message.
            if (sha256 is not null && !UpdateSignatur.PruefeSha256(zip, sha256))
            {
                UpdateSignatur.ZipVerwerfen(zip);
                return (false, "SHA-256 ≠ " + sha256);
            }
            AppEinspielen.Beginnt(fortschritt);
            // Installs into the target directory and forwards each phase, text and percent to the
            // step display.
            var dienst = new UpdateInstallationService(MainViewModel.TargetDirectory)
            {
                OnProgress = (phase, text, prozent) => AppEinspielen.PhaseMelden(fortschritt, phase, text, prozent)
            };
            var (ok, meldung) = await dienst.InstallUpdateAsync(zip, ct);
            return (ok, meldung);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the install result.
            try { Directory.Delete(ordner, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ── SQL ──

    private static bool HatGespeicherteVerbindung() => VerwaltungsRegeln.GespeicherteVerbindungLesen() is not null;

    /// <summary>Legt den SQL-Login des Installers an und gibt ihm die Datenbank (db_owner).</summary>
    private static async Task ErstelleSqlLoginUndRechteAsync(string dataSource, string datenbank, string benutzer, string kennwort, CancellationToken ct)
    {
        // An empty or whitespace-only user name means no SQL login is wanted; nothing is done.
        if (string.IsNullOrWhiteSpace(benutzer)) return;
        // Connects to master with Windows authentication and a 10-second timeout, so the
        // installer's own account must be allowed to create logins.
        var master = SqlServerConnectionService.BuildMasterConnectionString(new SqlServerConnectionOptions
        {
            DataSource = dataSource, DatabaseName = datenbank, AuthMode = SqlAuthMode.Windows, ConnectTimeout = 10
        });
        await using var con = new SqlConnection(master);
        await con.OpenAsync(ct);
        // Dynamic SQL is needed because CREATE LOGIN and USE take no variables; QUOTENAME brackets
        // names and quotes the password. The login and the user are created only if absent, so a
        // repeated run creates no duplicates.
        const string sql = @"
DECLARE @sql nvarchar(max);
IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @login)
BEGIN
    SET @sql = N'CREATE LOGIN ' + QUOTENAME(@login) + N' WITH PASSWORD = ' + QUOTENAME(@pw, '''') + N', CHECK_POLICY = OFF;';
    EXEC (@sql);
END
SET @sql = N'USE ' + QUOTENAME(@db) + N';
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = ' + QUOTENAME(@login, '''') + N')
    CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login) + N';
ALTER ROLE db_owner ADD MEMBER ' + QUOTENAME(@login) + N';';
EXEC (@sql);";
        await using var cmd = new SqlCommand(sql, con);
        cmd.Parameters.AddWithValue("@login", benutzer);
        // A null password is sent as an empty string.
        cmd.Parameters.AddWithValue("@pw", kennwort ?? "");
        cmd.Parameters.AddWithValue("@db", datenbank);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ── Verwaltung ──

    private async Task VerwaltungLadenAsync()
    {
        // In display-only mode nothing is loaded.
        if (_nurDarstellung) return;
        // The loading hint is shown until the end and is hidden again even after an error.
        _vm.InitHinweisSichtbar = true;
        try
        {
            _vm.GeladenerFeed ??= await BribeRio.SharedModels.Mcp.McpEinrichtung.FeedLadenAsync(MainViewModel.SharedHttp, CancellationToken.None);
            // The time stamp is set only when a feed is actually present.
            if (_vm.GeladenerFeed is not null) _vm.FeedGeladenUm = DateTime.Now;
            AppStandLesen();
            SchnittstelleStatusAktualisieren(_vm);
            // The Guard feed is queried before the Guard state is read, because GuardStandLesen
            // uses it.
            await GuardFeedAbfragenAsync(_vm);
            GuardStandLesen(_vm);
            await RecoveryStatusAktualisierenAsync(_vm, mitFeed: true);
            // The Claude display is filled only when a feed was loaded.
            if (_vm.GeladenerFeed is { } feed) ClaudeAnzeigeSetzen(feed);
        }
        catch (Exception ex)
        {
            // An error skips the remaining loading steps; it is only logged.
            InstallerLogService.Error("Verwaltung nicht geladen", ex);
        }
        _vm.InitHinweisSichtbar = false;
        // Without a feed the offline hint stays visible.
        _vm.OfflineHinweisSichtbar = _vm.GeladenerFeed is null;
    }

    /// <summary>
    /// A null result from the checked load is passed on to the reader as an empty string.
    /// </summary>
    private async Task GuardFeedAbfragenAsync(MainViewModel vm)
        => vm.GuardFeed = await GuardFeedLeser.LadenAsync(
            async ct => await BribeRio.SharedModels.Update.UpdateQuelle.LadeGuardFeedGeprueftAsync(MainViewModel.SharedHttp, ct) ?? "", CancellationToken.None);

    private async Task RecoveryFeedAbfragenAsync(MainViewModel vm)
        => vm.RecoveryFeed = await RecoveryFeedLeser.LadenAsync(
            ct => BribeRio.SharedModels.Update.UpdateQuelle.LadeRecoveryFeedGeprueftAsync(MainViewModel.SharedHttp, ct), CancellationToken.None);

    private void GuardStandLesen(MainViewModel vm)
    {
        // In display-only mode the Guard state is not read.
        if (_nurDarstellung) return;
        // Without a feed result NichtGeprueft is passed; a read error is logged and leaves the
        // previous state in place.
        try { vm.GuardStand = Guard.Lesen(vm.GuardFeed ?? GuardFeedErgebnis.NichtGeprueft); }
        catch (Exception ex) { InstallerLogService.Error("[Guard] Stand nicht lesbar", ex); }
    }

    /// <summary>
    /// Installs Guard: fresh feed, readiness check, install with progress, result display, then the
    /// state is re-read.
    /// </summary>
    private async Task GuardEinspielenAsync()
    {
        if (_vm.IsBusy) return;
        _vm.GuardRueckmeldung.Ausblenden();
        var vorgang = VwT("Verwaltung.Vorgang.Guard");
        var abbruch = _vm.BeginOperation("Verwaltung.Vorgang.Guard");
        try
        {
            // Queries the feed again on every install instead of reusing the one from loading.
            await GuardFeedAbfragenAsync(_vm);
            var feed = _vm.GuardFeed!;
            // A feed that is not ready shows its error and returns; the finally block still resets
            // progress and busy state.
            if (!feed.IstBereit) { GuardFeedFehlerZeigen(_vm, feed); return; }
            var angebot = feed.Feed!;
            var fortschritt = new Progress<GuardFortschritt>(p =>
            {
                // Only the load phase reports a percentage; all other phases set -1.
                FortschrittGuard.Prozent = p.Phase == GuardPhase.Laden ? p.Prozent : -1d;
                FortschrittGuard.Satz = vorgang;
            });
            var ausgang = await Guard.EinspielenAsync(angebot, fortschritt, abbruch);
            GuardAusgangZeigen(_vm, ausgang, angebot.Anzeigename);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is shown as information, not as an error.
            _vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Info, "Verwaltung.App.Abgebrochen");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Guard] Einspielen fehlgeschlagen", ex);
            _vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Guard.Fehler", null, ex.Message);
        }
        finally
        {
            // Resets the progress, releases the busy state and re-reads the Guard state, so the
            // display shows the result of the install.
            FortschrittGuard.Zuruecksetzen();
            _vm.EndOperation();
            GuardStandLesen(_vm);
        }
    }

    /// <summary>
    /// The result code is appended to the key: code 3 gives "Verwaltung.Schnittstelle.Code.3", with
    /// the details as the last line.
    /// </summary>
    private static void SchnittstelleFehlerZeigen(MainViewModel vm, SchnittstelleAusgang ausgang)
        => vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Schnittstelle.Fehler",
            "Verwaltung.Schnittstelle.Code." + ausgang.Code, ausgang.Details);
}
