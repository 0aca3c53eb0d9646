using System.IO;
using System.Windows;
using BribeRio.Database.Services;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Dialoge;
using BribeRio.Installer.Views.Gemeinsam;
using BribeRio.SharedModels;
using Microsoft.Data.SqlClient;

namespace BribeRio.Installer;

/// <summary>Das Hauptfenster: Aufbau, Einrichtung (Startseite → Lauf → Fertig) und die Helfer der Verwaltung.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>Nur darstellen: nichts auf dem Rechner wird abgefragt (für Bildschirmfotos und Tests der Oberfläche).</summary>
    private readonly bool _nurDarstellung;
    private RecoveryKomponente? _recovery;
    private SchnittstelleKomponente? _schnittstelle;
    private GuardKomponente? _guard;
    private ClaudeKomponente? _claude;

    public MainWindow(MainViewModel vm, bool nurDarstellung = false)
    {
        _vm = vm;
        _nurDarstellung = nurDarstellung;
        InitializeComponent();
        DataContext = vm;
        InstallerDarstellung.TitelleisteFrueh(this);

        Lauf.KnopfStoppen.Click += (_, _) => _vm.CancelOperation();
        Lauf.KnopfErneut.Click += async (_, _) => await EinrichtungAsync();
        Lauf.KnopfProtokoll.Click += (_, _) => ProtokollAnsicht.FensterErzeugen(this, InstallerLogService.GetLogFilePath()).Show();
        Fertig.KnopfStarten.Click += (_, _) => ProzessStartHelfer.StarteOhneAdminToken(MainViewModel.MainAppPath, InstallerBenutzerKontext.Ermitteln());
        Fertig.KnopfSchliessenHaupt.Click += (_, _) => Close();
        Loaded += async (_, _) => await VerwaltungLadenAsync();
        UhrStarten();
    }

    private GuardKomponente Guard => _guard ??= new GuardKomponente();
    private ClaudeKomponente Claude => _claude ??= new ClaudeKomponente();

    private static string VwT(string schluessel) => InstallerSprache.Instanz.T(schluessel);
    private static string VwF(string schluessel, params object?[] werte) => InstallerSprache.Instanz.F(schluessel, werte);

    /// <summary>Legt Text in die Zwischenablage; false, wenn sie belegt ist.</summary>
    public static bool InZwischenablage(string text)
    {
        for (int versuch = 0; versuch < 3; versuch++)
        {
            try { Clipboard.SetDataObject(text, true); return true; }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(50); }
        }
        return false;
    }

    // ── Knöpfe ──

    private async void Einrichten_Click(object sender, RoutedEventArgs e) => await EinrichtungAsync();
    private void Verwaltung_Click(object sender, RoutedEventArgs e) => _vm.VerwaltungSichtbar = !_vm.VerwaltungSichtbar;
    private async void GuardEinspielen_Click(object sender, RoutedEventArgs e) => await GuardEinspielenAsync();
    private async void GuardStarten_Click(object sender, RoutedEventArgs e) => await GuardStartenAsync();
    private async void GuardEntfernen_Click(object sender, RoutedEventArgs e) => await GuardAbbauenAsync();
    private async void RecoveryEinspielen_Click(object sender, RoutedEventArgs e) => await RecoveryEinspielenAsync(_vm.RecoveryStand is { Installiert: true });
    private async void RecoveryStarten_Click(object sender, RoutedEventArgs e) => await RecoveryStartenAsync();
    private async void RecoveryEntfernen_Click(object sender, RoutedEventArgs e) => await RecoveryAbbauenAsync();
    private async void SchnittstelleInstallieren_Click(object sender, RoutedEventArgs e) => await SchnittstelleInstallierenAsync();
    private void SchnittstelleEinrichtung_Click(object sender, RoutedEventArgs e) => SchnittstelleEinrichtungOeffnen();
    private void Protokoll_Click(object sender, RoutedEventArgs e) => ProtokollAnsicht.FensterErzeugen(this, InstallerLogService.GetLogFilePath()).Show();

    // ── Einrichtung ──

    private async Task EinrichtungAsync()
    {
        if (_vm.IsBusy) return;
        _vm.Umfang = Start.KachelArbeitsplatz.IsChecked == true ? EinrichtungsUmfang.NurProgramm : EinrichtungsUmfang.Komplett;
        var ct = _vm.BeginOperation(VwT("Lauf.Titel"));
        _vm.Phase = EinrichtungsPhase.Laeuft;
        _vm.GestopptHinweisSichtbar = false;
        try
        {
            _vm.GeladenerFeed ??= await BribeRio.SharedModels.Mcp.McpEinrichtung.FeedLadenAsync(MainViewModel.SharedHttp, ct);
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
                _vm.Ablauf = new EinrichtungsAblauf(aktionen, _vm.Umfang, _vm.MitClaude);
            var ok = await _vm.Ablauf.AusfuehrenAsync(ct);
            _vm.Phase = ok ? EinrichtungsPhase.Fertig : EinrichtungsPhase.Fehler;
        }
        catch (OperationCanceledException)
        {
            _vm.Phase = EinrichtungsPhase.Fehler;
            _vm.GestopptHinweisSichtbar = true;
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("Einrichtung fehlgeschlagen", ex);
            _vm.Phase = EinrichtungsPhase.Fehler;
        }
        finally
        {
            _vm.EndOperation();
        }
    }

    private async Task<SqlSuchErgebnis> SqlSuchenAsync(CancellationToken ct)
    {
        var db = BekannterDatenbankName();
        var gespeichert = VerwaltungsRegeln.GespeicherteVerbindungLesen();
        if (gespeichert is not null)
            return new SqlSuchErgebnis(VwF("Lauf.Detail.Gefunden", gespeichert.InstanceName), gespeichert.InstanceName, true);
        var befund = await Task.Run(() => LokaleSqlSuche.Suchen(db), ct);
        var instanz = befund.Bevorzugt ?? befund.Instanzen.FirstOrDefault();
        if (instanz is null) return new SqlSuchErgebnis(VwT("Lauf.Detail.KeinerGefunden"), null, false);
        // Ein Instanzname wird zur lokalen Datenquelle (Standardinstanz: ".").
        if (!instanz.Contains('\\')) instanz = instanz.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? "." : @".\" + instanz;
        return new SqlSuchErgebnis(
            VwF(befund.BribeRioDatenbank ? "Lauf.Detail.GefundenMitDatenbank" : "Lauf.Detail.Gefunden", instanz),
            instanz, befund.BribeRioDatenbank);
    }

    /// <summary>
    /// SQL Server Express einrichten. Der Installer lädt kein Setup von einer festen Adresse: ohne gefundene
    /// Instanz meldet der Schritt, dass SQL Server Express vorher zu installieren ist.
    /// </summary>
    private Task<SqlInstallErgebnis> SqlInstallierenAsync(IProgress<(string, double)> fortschritt, CancellationToken ct)
        => Task.FromResult(new SqlInstallErgebnis(false, VwT("Lauf.Detail.NichtVerfuegbar"), null, false));

    /// <summary>Prüft die .NET-Laufzeiten, die BribeRio braucht (Version 10).</summary>
    private Task<(bool Ok, bool Neustart, string Meldung)> LaufzeitSicherstellenAsync(IProgress<(string, double)> fortschritt, CancellationToken ct)
    {
        var fehlend = DotNetLaufzeit.BenoetigtePakete
            .Where(p => p.FreigabeName != "Microsoft.AspNetCore.App" && !DotNetLaufzeitService.IstPaketVorhanden(p, 10))
            .Select(p => p.Anzeige + " 10").ToList();
        return Task.FromResult(fehlend.Count == 0
            ? (true, false, "")
            : (false, false, "Fehlt: " + string.Join(", ", fehlend)));
    }

    /// <summary>Lädt die App aus dem Feed (Adresse und Prüfsumme des Feeds) und spielt sie ein.</summary>
    private async Task<(bool Ok, string Fehler)> AppHerunterladenUndInstallierenAsync(
        MainViewModel vm, IProgress<(string Satz, double Prozent)> fortschritt, CancellationToken ct)
    {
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
        var zip = Path.Combine(ordner, $"BribeRio_{version}.zip");
        try
        {
            AppEinspielen.Laden(fortschritt, "Dienste.App.Vorbereiten", 0);
            var laden = new Progress<double>(p => AppEinspielen.Laden(fortschritt, "Dienste.App.Laden", p));
            await BribeRio.SharedModels.Update.UpdateQuelle.LadeAsync(MainViewModel.SharedHttp, url, zip, laden, ct);
            if (sha256 is not null && !UpdateSignatur.PruefeSha256(zip, sha256))
            {
                UpdateSignatur.ZipVerwerfen(zip);
                return (false, "SHA-256 ≠ " + sha256);
            }
            AppEinspielen.Beginnt(fortschritt);
            var dienst = new UpdateInstallationService(MainViewModel.TargetDirectory)
            {
                OnProgress = (phase, text, prozent) => AppEinspielen.PhaseMelden(fortschritt, phase, text, prozent)
            };
            var (ok, meldung) = await dienst.InstallUpdateAsync(zip, ct);
            return (ok, meldung);
        }
        finally
        {
            try { Directory.Delete(ordner, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ── SQL ──

    private static bool HatGespeicherteVerbindung() => VerwaltungsRegeln.GespeicherteVerbindungLesen() is not null;

    /// <summary>Der Name der Datenbank: aus der gespeicherten Verbindung, sonst der eingegebene.</summary>
    private string BekannterDatenbankName()
    {
        var gespeichert = VerwaltungsRegeln.GespeicherteVerbindungLesen();
        if (gespeichert is not null)
        {
            try { return SqlServerConnectionService.ParseConnectionString(gespeichert.ConnectionString).DatabaseName; }
            catch (ArgumentException) { }
        }
        return _vm.DatenbankName;
    }

    /// <summary>Legt den SQL-Login des Installers an und gibt ihm die Datenbank (db_owner).</summary>
    private static async Task ErstelleSqlLoginUndRechteAsync(string dataSource, string datenbank, string benutzer, string kennwort, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(benutzer)) return;
        var master = SqlServerConnectionService.BuildMasterConnectionString(new SqlServerConnectionOptions
        {
            DataSource = dataSource, DatabaseName = datenbank, AuthMode = SqlAuthMode.Windows, ConnectTimeout = 10
        });
        await using var con = new SqlConnection(master);
        await con.OpenAsync(ct);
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
        cmd.Parameters.AddWithValue("@pw", kennwort ?? "");
        cmd.Parameters.AddWithValue("@db", datenbank);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ── Verwaltung ──

    private async Task VerwaltungLadenAsync()
    {
        if (_nurDarstellung) return;
        _vm.InitHinweisSichtbar = true;
        try
        {
            _vm.GeladenerFeed ??= await BribeRio.SharedModels.Mcp.McpEinrichtung.FeedLadenAsync(MainViewModel.SharedHttp, CancellationToken.None);
            _vm.FeedGeladenUm = DateTime.Now;
            AppStandLesen();
            SchnittstelleStatusAktualisieren(_vm);
            await GuardFeedAbfragenAsync(_vm);
            GuardStandLesen(_vm);
            await RecoveryStatusAktualisierenAsync(_vm, mitFeed: true);
            if (_vm.GeladenerFeed is { } feed) ClaudeAnzeigeSetzen(feed);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("Verwaltung nicht geladen", ex);
        }
        _vm.InitHinweisSichtbar = false;
        _vm.OfflineHinweisSichtbar = _vm.GeladenerFeed is null;
    }

    private async Task GuardFeedAbfragenAsync(MainViewModel vm)
        => vm.GuardFeed = await GuardFeedLeser.LadenAsync(
            async ct => await BribeRio.SharedModels.Update.UpdateQuelle.LadeGuardFeedGeprueftAsync(MainViewModel.SharedHttp, ct) ?? "", CancellationToken.None);

    private async Task RecoveryFeedAbfragenAsync(MainViewModel vm)
        => vm.RecoveryFeed = await RecoveryFeedLeser.LadenAsync(
            ct => BribeRio.SharedModels.Update.UpdateQuelle.LadeRecoveryFeedGeprueftAsync(MainViewModel.SharedHttp, ct), CancellationToken.None);

    private void GuardStandLesen(MainViewModel vm)
    {
        if (_nurDarstellung) return;
        try { vm.GuardStand = Guard.Lesen(vm.GuardFeed ?? GuardFeedErgebnis.NichtGeprueft); }
        catch (Exception ex) { InstallerLogService.Error("[Guard] Stand nicht lesbar", ex); }
    }

    private async Task GuardEinspielenAsync()
    {
        if (_vm.IsBusy) return;
        _vm.GuardRueckmeldung.Ausblenden();
        var vorgang = VwT("Verwaltung.Vorgang.Guard");
        var abbruch = _vm.BeginOperation(vorgang);
        try
        {
            await GuardFeedAbfragenAsync(_vm);
            var feed = _vm.GuardFeed!;
            if (!feed.IstBereit) { GuardFeedFehlerZeigen(_vm, feed); return; }
            var angebot = feed.Feed!;
            var fortschritt = new Progress<GuardFortschritt>(p =>
            {
                FortschrittGuard.Prozent = p.Phase == GuardPhase.Laden ? p.Prozent : -1d;
                FortschrittGuard.Satz = vorgang;
            });
            var ausgang = await Guard.EinspielenAsync(angebot, fortschritt, abbruch);
            GuardAusgangZeigen(_vm, ausgang, angebot.Anzeigename);
        }
        catch (OperationCanceledException)
        {
            _vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Info, "Verwaltung.App.Abgebrochen");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Guard] Einspielen fehlgeschlagen", ex);
            _vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Guard.Fehler", null, ex.Message);
        }
        finally
        {
            FortschrittGuard.Zuruecksetzen();
            _vm.EndOperation();
            GuardStandLesen(_vm);
        }
    }

    private static void SchnittstelleFehlerZeigen(MainViewModel vm, SchnittstelleAusgang ausgang)
        => vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Schnittstelle.Fehler",
            "Verwaltung.Schnittstelle.Code." + ausgang.Code, ausgang.Details);
}
