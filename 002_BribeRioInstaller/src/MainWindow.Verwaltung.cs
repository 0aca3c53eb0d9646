/*
 * Runs the management tab's actions: uninstalling, the step timer, the Claude section and
 * re-installing the app. After the uninstall dialog returns, the app, guard, recovery and
 * interface states are read again. While setup runs, a one-second dispatcher timer refreshes each
 * step's elapsed time. `AppEinspielenAsync` marks the view model busy and picks a package source
 * by mode. It asks for confirmation where needed, then downloads and applies the package with
 * progress. It always clears the progress display, ends the busy state and re-reads the app state.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Dialoge;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mcp;

namespace BribeRio.Installer;

/// <summary>Die Verwaltung: App-Karte, Claude-Bereich, Deinstallation und der Takt der Laufzeit.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The states are re-read only after the uninstall dialog returns, so the cards reflect
    /// whatever it removed.
    /// </summary>
    private void Deinstallieren_Click(object sender, RoutedEventArgs e)
    {
        App.DeinstallationZeigen(this);
        AppStandLesen();
        GuardStandLesen(_vm);
        RecoveryStandLesen(_vm);
        SchnittstelleStatusAktualisieren(_vm);
    }

    /// <summary>Lässt die Laufzeit der laufenden Schritte jede Sekunde neu anzeigen.</summary>
    private void UhrStarten()
    {
        // `DispatcherTimer` ticks on the UI thread, so steps bound to the view can be updated
        // directly inside the handler.
        var uhr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        uhr.Tick += (_, _) =>
        {
            // The timer is local and is not stopped; outside the running phase each tick simply
            // does nothing.
            if (_vm.Phase != EinrichtungsPhase.Laeuft) return;
            foreach (var schritt in _vm.LaufSchritte) schritt.ZeitMelden();
        };
        uhr.Start();
    }

    // ── Claude ──

    /// <summary>Die Claude-Anzeige; ein vorgemerkter Wunsch oder der Stand bestimmt den Schalter „Steuerung“.</summary>
    private void ClaudeAnzeigeSetzen(VersionDesktopModel feed)
    {
        // The computed display state also decides the "Steuerung" checkbox, so a pending wish
        // overrides the current checkbox value.
        _vm.ClaudeAnzeige = Claude.AnzeigeBerechnen(feed);
        _vm.MitClaudeSteuerung = _vm.ClaudeAnzeige.Steuerung;
    }

    /// <summary>Merkt Einrichten oder Entfernen vor (null: die Vormerkung zurücknehmen) und zeigt das Ergebnis.</summary>
    internal void ClaudeVormerken(McpWunschAktion? aktion)
    {
        // A null action means withdrawing the pending wish; otherwise the current checkbox choice
        // travels with the wish.
        var ergebnis = aktion is { } a ? Claude.Vormerken(a, _vm.MitClaudeSteuerung) : Claude.Zuruecknehmen();
        // Die Zeile kommt aus den Texten; die Meldung der Komponente (deutsch) geht in die Details.
        var titel = (aktion, ergebnis.Ok) switch
        {
            (null, true) => "Verwaltung.Claude.Zurueckgenommen",
            (null, false) => "Verwaltung.Claude.NichtZurueckgenommen",
            (_, true) => "Verwaltung.Claude.Wunsch.Erledigt",
            _ => "Verwaltung.Claude.NichtVorgemerkt",
        };
        // On success no details are shown; on failure the component's own message becomes the
        // detail line.
        _vm.ClaudeRueckmeldung.Zeigen(ergebnis.Ok ? AnzeigeArt.Ok : AnzeigeArt.Fehler, titel, null, ergebnis.Ok ? null : ergebnis.Meldung);
        // Without a loaded feed the display keeps its previous state.
        if (_vm.GeladenerFeed is { } feed) ClaudeAnzeigeSetzen(feed);
    }

    // ── App ──

    private static string InstallierteAppVersion() => File.Exists(MainViewModel.MainAppPath)
        ? FileVersionInfo.GetVersionInfo(MainViewModel.MainAppPath).ProductVersion ?? "" : "";

    /// <summary>
    /// Installed means the main executable exists. The version comes from its ProductVersion (""
    /// when missing), and the feed version is null when no feed is loaded.
    /// </summary>
    private void AppStandLesen() => _vm.AppStand = VerwaltungsRegeln.AppStandErmitteln(
        false, File.Exists(MainViewModel.MainAppPath), InstallierteAppVersion(), _vm.GeladenerFeed?.Version);

    /// <summary>Ob die Ablage die Fassung bereithält (Anfrage ohne Inhalt).</summary>
    private static async Task<bool> AbrufbarAsync(string version)
    {
        // A version that does not parse, such as "" when the app is not installed, returns false
        // without a network request.
        if (!Version.TryParse(version.Trim(), out _)) return false;
        try
        {
            // The 15-second deadline turns a hanging server into an `OperationCanceledException`,
            // which is caught below and treated as unavailable.
            using var frist = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var antwort = await MainViewModel.SharedHttp.SendAsync(
                new HttpRequestMessage(HttpMethod.Head, VerwaltungsRegeln.VersionsUrl(version)), frist.Token);
            // Only a 2xx status counts; redirects that are not followed and 404 both yield false.
            return antwort.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return false; }
    }

    /// <summary>
    /// App-Karte: das Update des Feeds, die Reparatur (die installierte Fassung neu) oder eine frühere Fassung
    /// aus der Ablage einspielen; Reparatur und frühere Fassung erst nach Rückfrage.
    /// </summary>
    internal async Task AppEinspielenAsync(VwEinspielModus modus, string? fruehere = null)
    {
        // A second call while another operation runs returns without any feedback.
        if (_vm.IsBusy) return;
        // Schon während der Abfrage der Ablage beschäftigt: ein zweiter Klick startet nichts.
        var vorgang = VwT("Verwaltung.App.Vorgang");
        // The returned token cancels the download below; cancelling it ends in the
        // `OperationCanceledException` branch.
        var abbruch = _vm.BeginOperation("Verwaltung.App.Vorgang");
        try
        {
            // Hides the previous outcome so it does not linger during the new attempt.
            _vm.AppRueckmeldung.Ausblenden();
            var feed = _vm.GeladenerFeed;
            var installiert = InstallierteAppVersion();
            var sprache = InstallerSprache.Instanz;
            VerwaltungsRegeln.ReparaturQuelle? quelle;
            (string Titel, string Text, string Knopf)? frage = null;
            switch (modus)
            {
                // Update needs a loaded feed whose URL passes `IstErlaubt`; otherwise `quelle`
                // stays null and the "not available" error is shown.
                case VwEinspielModus.Update:
                    // Ein Paket des Feeds braucht seine Prüfsumme: "" passt zu keiner.
                    quelle = feed is null || !BribeRio.SharedModels.Update.UpdateQuelle.IstErlaubt(feed.Url) ? null
                        : new VerwaltungsRegeln.ReparaturQuelle(feed.Url, feed.Sha256 ?? "", feed.Version, false);
                    break;
                case VwEinspielModus.Reparatur:
                    // The HEAD check for the installed version is awaited here, already inside the
                    // busy state. The rules then pick between the archive and the feed package.
                    quelle = VerwaltungsRegeln.ReparaturQuelleWaehlen(installiert, feed?.Version,
                        BribeRio.SharedModels.Update.UpdateQuelle.IstErlaubt(feed?.Url) ? feed!.Url : null, feed?.Sha256 ?? "",
                        await AbrufbarAsync(installiert));
                    if (quelle is not null) frage = VerwaltungsRegeln.ReparaturFrage(quelle, installiert, sprache);
                    break;
                default:
                    // Every other mode is treated as installing an earlier version; a null or
                    // unusable `fruehere` gives no source.
                    quelle = VerwaltungsRegeln.FruehereQuelle(fruehere);
                    if (quelle is not null) frage = VerwaltungsRegeln.FruehereVersionFrage(quelle.Version!, installiert, sprache);
                    break;
            }
            // Also catches a source that was found but carries no URL.
            if (quelle?.Url is null)
            {
                _vm.AppRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Lauf.Fehler.Titel.app", "Lauf.Detail.NichtVerfuegbar");
                return;
            }
            // Declining returns early; the finally block still resets progress and the busy state.
            if (frage is { } f && !InstallerDialog.JaNein(this, f.Titel, f.Text, DialogArt.Frage, f.Knopf, InstallerDialog.Texte.Abbrechen))
                return;

            _vm.FortschrittApp.Zeigen(vorgang, VwT("Dienste.App.Vorbereiten"));
            // `Progress<T>` created on the UI thread posts its callbacks back there, so the bound
            // progress properties are set on the UI thread.
            var fortschritt = new Progress<(string Satz, double Prozent)>(p =>
            {
                _vm.FortschrittApp.Satz = p.Satz;
                _vm.FortschrittApp.Prozent = p.Prozent;
            });
            var (ok, meldung) = await AppLadenUndEinspielenAsync(quelle.Url, quelle.Sha256, quelle.Version, fortschritt, abbruch);
            if (ok) _vm.AppRueckmeldung.Zeigen(AnzeigeArt.Ok, s => s.F("Verwaltung.App.Ok", quelle.Version));
            else _vm.AppRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Lauf.Fehler.Titel.app", null, meldung);
        }
        catch (OperationCanceledException)
        {
            _vm.AppRueckmeldung.Zeigen(AnzeigeArt.Info, "Verwaltung.App.Abgebrochen");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[App] Einspielen fehlgeschlagen", ex);
            _vm.AppRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Lauf.Fehler.Titel.app", null, ex.Message);
        }
        finally
        {
            // These run on every exit path, including early returns and exceptions. Re-reading the
            // state last shows the version that is now on disk.
            _vm.FortschrittApp.Zuruecksetzen();
            _vm.EndOperation();
            AppStandLesen();
        }
    }
}
