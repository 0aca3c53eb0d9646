/*
 * Chooses one of three start modes from the command line before any window is shown. The uninstall
 * mode runs a modal dialog whose start and retry buttons both drive one shared run, which builds
 * the list of steps from the chosen options and a set of delegates. The app-update mode parses its
 * arguments, applies the update with progress going only to the log and exits with 0 or 1.
 * Otherwise the main window opens, and closing it ends the process. The interface language is set
 * first, so every later window and message box uses it.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Dialoge;
using BribeRio.Installer.Views.Gemeinsam;
using BribeRio.Installer.Views.Verwaltung;

namespace BribeRio.Installer;

/// <summary>
/// Der Start des Installers. Die Befehlszeile wählt den Modus:
/// <c>--deinstallieren</c> öffnet die Deinstallation; <c>--pid N --target-dir … --zip … [--sha256 …] [--relaunch …]</c>
/// spielt ein von BribeRio.exe geladenes App-Update ein; sonst öffnet sich das Hauptfenster.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Die Sprache steht vor dem ersten Fenster: die der Windows-Oberfläche, sofern der Installer sie kennt.
        InstallerSprache.Instanz.Sprache = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Each start is logged with its raw arguments, so the chosen mode can be traced
        // afterwards.
        InstallerLogService.Info($"Installer gestartet: {string.Join(' ', e.Args)}");

        // The uninstall flag wins over update arguments. ShowDialog blocks until the dialog
        // closes, and only then does Shutdown end the process, because this branch sets no main
        // window.
        if (Deinstallation.StartArgumentGesetzt(e.Args))
        {
            DeinstallationZeigen();
            Shutdown();
            return;
        }

        if (UpdateArgumente(e.Args) is { } update)
        {
            InstallerAblage.ImApplyModusAblegen(Environment.ProcessPath, InstallerAblage.StabilerPfad(), InstallerAblage.LaeuftAlsEinzeldatei);
            var ergebnis = await new AppUpdateApplyService().ApplyAsync(update,
                (prozent, text) => InstallerLogService.Info($"App-Update {prozent} %: {text}"));
            // A message box appears only on failure or when a success carries a hint; a plain
            // success exits without any message.
            if (!ergebnis.Ok || ergebnis.Hinweis is not null)
                MessageBox.Show(ergebnis.Meldung + (ergebnis.Hinweis is null ? "" : "\n\n" + ergebnis.Hinweis), "BribeRio",
                    MessageBoxButton.OK, ergebnis.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            Shutdown(ergebnis.Ok ? 0 : 1);
            return;
        }

        var fenster = new MainWindow(new MainViewModel());
        MainWindow = fenster;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        fenster.Show();
    }

    /// <summary>Die Argumente des App-Update-Modus, oder null, wenn er nicht gemeint ist (--pid und --zip); ohne --target-dir lehnt die Einspielung das Ziel ab.</summary>
    internal static AppUpdateArguments? UpdateArgumente(IReadOnlyList<string> args)
    {
        string? Wert(string name)
        {
            // The loop stops one short of the end, so a flag given as the last argument has no
            // value and yields null. The first case-insensitive match wins: "--PID 42 --pid 7"
            // gives "42".
            for (int i = 0; i < args.Count - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
        var zip = Wert("--zip");
        // Both --zip and a parsable --pid are needed; "--pid abc --zip u.zip" returns null, and
        // the main window opens instead.
        if (zip is null || !int.TryParse(Wert("--pid"), out var pid)) return null;
        // A missing --target-dir becomes an empty string, not null; --sha256 and --relaunch stay
        // null when absent.
        return new AppUpdateArguments(pid, Wert("--target-dir") ?? "", zip, Wert("--sha256"), Wert("--relaunch"));
    }

    /// <summary>Die Deinstallation: Optionen wählen, Schritte ausführen, Ergebnis zeigen.</summary>
    internal static void DeinstallationZeigen(Window? besitzer = null)
    {
        // The version shown is the product version of the installed main executable, or empty when
        // the file is missing or carries none.
        var fassung = File.Exists(MainViewModel.MainAppPath)
            ? System.Diagnostics.FileVersionInfo.GetVersionInfo(MainViewModel.MainAppPath).ProductVersion ?? "" : "";
        // Zur Wahl steht nur eine lokale Instanz, die hier installiert ist.
        var sql = Deinstallation.EntfernbareSqlInstanz(VerwaltungsRegeln.GespeicherteVerbindungLesen()?.InstanceName,
            Environment.MachineName, name => LokaleSqlSuche.Suchen(null).Instanzen.Contains(name, StringComparer.OrdinalIgnoreCase));
        var schnittstelle = new SchnittstelleKomponente();
        var modell = new DeinstallierenModell(fassung, AppInstanzWaechter.Laufende().Count > 0, sql, true,
            File.Exists(Path.Combine(schnittstelle.Ordner, SchnittstelleKomponente.Programm)));
        var dialog = new DeinstallierenDialog(modell) { Owner = besitzer };

        async Task Laufen()
        {
            // Ein zweiter Klick während des Laufs startet keinen zweiten.
            if (modell.IstLaeuft) return;
            // Options are taken once per click, and the SQL question comes first: declining it
            // returns before any step starts.
            var optionen = modell.OptionenErzeugen();
            if (optionen.SqlInstanz is { } instanz)
            {
                var (titel, text, knopf) = VerwaltungsRegeln.SqlEntfernenFrage(instanz, InstallerSprache.Instanz);
                if (!InstallerDialog.JaNein(dialog, titel, text, DialogArt.Gefahr, knopf, InstallerDialog.Texte.Abbrechen)) return;
            }
            modell.Phase = DeinstallationsPhase.Laeuft;
            var ablauf = new Deinstallation(optionen, Aktionen(optionen, schnittstelle));
            modell.PlanUebernehmen(ablauf);
            var gesamt = await ablauf.AusfuehrenAsync(CancellationToken.None);
            // The overall outcome and whether a restart is needed are known only after the run
            // finishes, so the result is set last.
            modell.ErgebnisSetzen(gesamt, ablauf.NeustartNoetig);
        }

        // Start and retry call the same run, so a retry rebuilds options and actions from the
        // dialog's current state.
        dialog.StartenAngefordert += async () => await Laufen();
        dialog.WiederholenAngefordert += async () => await Laufen();
        dialog.ProtokollAngefordert += () => ProtokollAnsicht.FensterErzeugen(dialog, InstallerLogService.GetLogFilePath()).Show();
        dialog.ShowDialog();
    }

    private static DeinstallationsAktionen Aktionen(DeinstallationsOptionen optionen, SchnittstelleKomponente schnittstelle)
    {
        var orte = DeinstallationsHelfer.LoeschOrte.Maschine;
        return new DeinstallationsAktionen
        {
            AppBeendenAsync = async ct =>
            {
                var (ok, meldung) = await AppInstanzWaechter.BeendenAsync(orte.Programm, ct);
                return ok ? DeinstallationsAusgang.Erledigt(meldung) : DeinstallationsAusgang.Fehler(meldung);
            },
            ProgrammLoeschenAsync = _ => DeinstallationsHelfer.ProgrammOrdnerLoeschenAsync(orte.Programm, orte),
            VerknuepfungenLoeschen = () => DeinstallationsHelfer.DateienLoeschen(
                [VerknuepfungsService.DesktopLnkPfad, VerknuepfungsService.StartMenuLnkPfad]),
            EintragLoeschen = () => DeinstallationsHelfer.RegistryAufraeumen(DeinstallationsHelfer.Maschine(),
                VerknuepfungsService.UninstallSchluessel, false),
            SchnittstelleAbbauenAsync = _ => Task.Run(() =>
            {
                var a = schnittstelle.Abbauen();
                // On success the result's code becomes the message; on failure its details are
                // appended after a space.
                return a.Ok ? DeinstallationsAusgang.Erledigt(a.Code) : DeinstallationsAusgang.Fehler(a.Code + " " + a.Details);
            }),
            SqlServerLoeschenAsync = DeinstallationsHelfer.SqlInstanzEntfernenAsync,
            DatenLoeschenAsync = _ => DeinstallationsHelfer.DatenOrdnerLoeschenAsync(orte.Daten, !optionen.DatenBehalten, orte),
            InstallerLoeschenAsync = _ => DeinstallationsHelfer.InstallerAblageLoeschenAsync(orte.Installer,
                Environment.ProcessPath, DeinstallationsHelfer.BeimNeustartLoeschen, orte),
            RegistryAufraeumen = installerGeht => DeinstallationsHelfer.RegistryAufraeumen(DeinstallationsHelfer.Maschine(),
                @"SOFTWARE\BribeRio", installerGeht),
        };
    }
}
