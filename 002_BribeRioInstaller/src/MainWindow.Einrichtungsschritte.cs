using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using BribeRio.Database.Services;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views;
using SqlConnectionService = BribeRio.Database.Services.SqlServerConnectionService;
using BribeRio.Installer.Views.Verwaltung;
using BribeRio.SharedModels;
namespace BribeRio.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Legt die Datenbank an, falls sie noch fehlt: bis zu fünf Versuche im
    /// 3-Sekunden-Takt. Der SQL-Login der Experten-Karte entsteht erst beim Speichern.
    /// Ein Abbruch ist jederzeit möglich; er reißt dann beim Aufrufer raus.
    /// </summary>
    private async Task<(bool Ok, bool Erstanlage, string Text)> MitWartenAufDatenquelleAsync(string dataSource, CancellationToken ct)
    {
        // Angelegt wird mit der Windows-Anmeldung, wie auch der SQL-Login angelegt wird.
        SqlServerConnectionOptions optionen = new SqlServerConnectionOptions
            {
                DataSource = dataSource,
                DatabaseName = _vm.BekannterDatenbankName(),
                AuthMode = SqlAuthMode.Windows,
                ConnectTimeout = 10
            };

        // After the loop this holds the result of the last attempt made, so a failure reports the
        // fifth attempt's message.
        DatabaseInitializationResult? ergebnis = null;
        for (int versuch = 0; versuch < 5; versuch++)
        {
            // Cancellation is checked before every attempt, and the token also reaches
            // EnsureDatabaseExistsAsync and Task.Delay. A cancel therefore throws
            // OperationCanceledException to the caller instead of returning a false result.
            ct.ThrowIfCancellationRequested();
            ergebnis = await SqlConnectionService.EnsureDatabaseExistsAsync(optionen, ct);
            if (ergebnis.Success)
            {
                // On success, leave at once so that no 3-second wait follows.
                break;
            }

            // Fest im 3-Sekunden-Takt.
            await Task.Delay(3000, ct);
        }

        if (ergebnis == null || !ergebnis.Success)
        {
            // The fixed text is used only when there is no result or the result carries no
            // message.
            return (false, false, ergebnis?.Message ?? "Datenbank konnte nicht angelegt werden.");
        }

        // The message may be null; an empty text is returned in that case.
        return (true, ergebnis.AlreadyExisted, ergebnis.Message ?? "");
    }

    /// <summary>
    /// Schreibt die Verbindungsdaten mit der Anmeldung der Experten-Karte (ein SQL-Login
    /// wird vorher eingerichtet) und prüft, ob mit ihnen eine Verbindung
    /// steht. Ist die Datenbank gerade erst über dem Erstanlage-Weg entstanden,
    /// liegt sie oft noch gar nicht im SQL Server eingetragen: erst ist Warten
    /// nötig – und Zeit, den noch nicht laufenden Dienst hochzufahren.
    /// </summary>
    private async Task<(bool Ok, string Fehler)> SchreibenUndPruefenAsync(string dataSource, CancellationToken ct)
    {
        // The connection string that is written is the same one that gets tested; the database
        // name is the saved one on a repeat run.
        SqlServerConnectionOptions optionen = _vm.BuildInstallerOptions(dataSource);
        if (optionen.AuthMode == SqlAuthMode.SqlLogin)
        {
            // SQL-Login und Rechte einrichten. Schlägt das fehl (angemeldet ohne
            // Rechte zum Anlegen), läuft die Sache ebenso durch: der Login dürfte
            // dann schon existieren, und der Verbindungstest entscheidet gleich.
            try
            {
                // Any exception from this call is only logged, and that includes a cancellation
                // raised inside it.
                await ErstelleSqlLoginUndRechteAsync(
                    dataSource, optionen.DatabaseName,
                    _vm.InstallerSqlUsername, _vm.InstallerSqlPassword, ct);
            }
            catch (Exception fehler)
            {
                InstallerLogService.Error("SQL-Login-Anlage fehlgeschlagen (weiter mit vorhandenem Login)", fehler);
            }
        }

        // The test loop runs only after the connection string has been written successfully.
        var (geschrieben, fehlerGeschrieben) = await LocalSqlVerbindungsWriter.SchreibenUndPruefenAsync(
            SqlConnectionService.BuildConnectionString(optionen), dataSource);
        if (!geschrieben)
        {
            return (false, fehlerGeschrieben);
        }

        // Bis zu 12 Sekunden geduldig warten, fünf Versuche im 3-Sekunden-Takt –
        // das deckt Tunnel und eine gerade erst hochfahrende Serverinstanz ab.
        for (int versuch = 0; versuch < 5; versuch++)
        {
            ct.ThrowIfCancellationRequested();
            // No token is passed here, so a test that is already running finishes. A cancel is
            // noticed before the next attempt or during the wait.
            var test = await SqlConnectionService.TestConnectionAsync(optionen);
            if (test.Success)
            {
                return (true, "");
            }

            // Return right after the fifth failure so that no wait follows it. That gives four
            // pauses of 3 s, which is 12 s of waiting, plus the time the tests take.
            if (versuch == 4)
            {
                return (false, VwT("Dienste.Verbindung.Fehler") + " " + test.Message);
            }

            await Task.Delay(3000, ct);
        }

        return (false, VwT("Dienste.Verbindung.Fehler"));
    }

    private async Task<(bool Ok, string Fehler)> AppHerunterladenUndInstallierenAsync(
        IProgress<(string Satz, double Prozent)> fortschritt, CancellationToken ct)
    {
        return await AppHerunterladenUndInstallierenAsync(_vm, fortschritt, ct);
    }

    private Task<ClaudeSchrittErgebnis> ClaudeEinrichtenAsync(IProgress<(string Satz, double Prozent)> fortschritt, CancellationToken ct)
        => Claude.EinrichtenAsync(_vm.GeladenerFeed, _vm.MitClaudeSteuerung);

    /// <summary>
    /// Lässt die Verknüpfungen der gerade eingespielten App anlegen; die
    /// eingespielte Version geht dabei als Text mit.
    /// </summary>
    private async Task<(bool Ok, string Fehler)> VerknuepfungenAnlegenAsync(CancellationToken ct)
    {
        // Der Installer bekommt seinen stabilen Platz; die Verknüpfung und Apps & Features starten diese Ablage.
        var ablage = InstallerAblage.Sichern(Environment.ProcessPath, InstallerAblage.StabilerPfad(), InstallerAblage.LaeuftAlsEinzeldatei);
        ablage.Protokollieren();
        _vm.InstallerPfad = ablage.Pfad;
        // Der Pfad zum Installer; fehlt er, gilt der Pfad der App.
        string installerPfad = string.IsNullOrWhiteSpace(_vm.InstallerPfad)
            ? MainViewModel.MainAppPath
            : _vm.InstallerPfad;
        // The version text is empty when there is no version model or no version.
        string versionText = _vm.VersionModel?.Version?.ToString() ?? "";

        // AlleAnlegen runs synchronously on the calling thread; Task.FromResult only wraps its
        // result.
        var ergebnis = await Task.FromResult(VerknuepfungsService.AlleAnlegen(
            MainViewModel.MainAppPath, installerPfad, versionText));
        // Gilt die Ablage, trägt die Registry sie ein (InstallerPath, UninstallString).
        if (InstallerAblage.GleicherPfad(ablage.Pfad, InstallerAblage.StabilerPfad()))
            InstallerAblage.RegistryEintragen(ablage.Pfad);
        return ergebnis;
    }

    /// <summary>
    /// Field order and types match the Win32 FLASHWINFO structure. If this is passed to native
    /// code, it must not be reordered or retyped.
    /// </summary>
    private struct FlashInfo
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    internal enum VwEinspielModus
    {
        Update = 0,
        Reparatur = 1,
        FruehereVersion = 2
    }
}
