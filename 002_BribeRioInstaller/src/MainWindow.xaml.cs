/*
 * Handles the management tab's actions for three components: Guard, Recovery and Schnittstelle.
 * Each action first requires a MainViewModel as DataContext and hides that component's previous
 * feedback. It then calls the component and turns the result code into a message built from
 * localization keys. Longer work is wrapped in BeginOperation/EndOperation. EndOperation and a
 * reread of the stand sit in finally blocks, so the busy state is released and the displayed state
 * refreshed after success, failure or cancellation alike. Status readers catch and log their own
 * exceptions, so a failed read keeps the previous stand on view. Recovery installs report progress
 * through a time-throttled Progress callback.
 */
using System.Windows;
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using BribeRio.Installer.Views.Dialoge;
using MessageBox = System.Windows.MessageBox;

namespace BribeRio.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Turns a Guard feed result into feedback. FehltNoch is shown as info and Abgelehnt as an
    /// error naming the reason. Any other Lage is shown as the offline text, with feed.Details
    /// attached.
    /// </summary>
    private static void GuardFeedFehlerZeigen(MainViewModel vm, GuardFeedErgebnis feed)
    {
        switch (feed.Lage)
        {
            case GuardFeedLage.FehltNoch:
                vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Info,
                    "Verwaltung.Guard.FehltNoch.Titel", "Verwaltung.Guard.FehltNoch.Text");
                break;
            case GuardFeedLage.Abgelehnt:
                // The reason key is built by concatenation, and a null Grund falls back to
                // "inhalt". So a feed rejected without a reason uses
                // "Verwaltung.Guard.Grund.inhalt".
                var grund = "Verwaltung.Guard.Grund." + (feed.Grund ?? "inhalt");
                // The delegate overload is used so the hint text can be formatted with the already
                // translated reason instead of a fixed key.
                vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Fehler,
                    s => s.T("Verwaltung.Guard.Fehler"),
                    s => s.F("Verwaltung.Guard.Hinweis.Abgelehnt", s.T(grund)),
                    feed.Details);
                break;
            default:
                vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Fehler,
                    "Verwaltung.Guard.Fehler", "Verwaltung.Guard.Offline.Text", feed.Details);
                break;
        }
    }

    /// <summary>Rückmeldung nach einer Guard-Aktion im Verwaltungsreiter.</summary>
    private static void GuardAusgangZeigen(
        MainViewModel vm, GuardAusgang ausgang, string anzeige)
    {
        var rk = vm.GuardRueckmeldung;
        // Only four codes get dedicated messages. The success codes build their titles from the
        // display name passed in as anzeige.
        switch (ausgang.Code)
        {
            case "installiert":
                rk.Zeigen(AnzeigeArt.Ok, s => s.F("Verwaltung.Guard.Ok.Installiert", anzeige),
                    s => s.T("Verwaltung.Guard.Ok.Installiert.Text"), ausgang.Details);
                break;
            case "aktualisiert":
                rk.Zeigen(AnzeigeArt.Ok, s => s.F("Verwaltung.Guard.Ok.Aktualisiert", anzeige),
                    s => s.T("Verwaltung.Guard.Ok.Aktualisiert.Text"), ausgang.Details);
                break;
            case "laeuft":
                rk.Zeigen(AnzeigeArt.Warnung, "Verwaltung.Guard.Laeuft.Titel",
                    "Verwaltung.Guard.Code.laeuft");
                break;
            case "schon_aktuell":
                rk.Zeigen(AnzeigeArt.Info,
                    s => s.F("Verwaltung.Guard.SchonAktuell", anzeige));
                break;
            default:
                // An unknown code becomes part of the key: code "x" looks up
                // "Verwaltung.Guard.Code.x", and feed details are passed along.
                rk.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Guard.Fehler",
                    "Verwaltung.Guard.Code." + ausgang.Code, ausgang.Details);
                break;
        }
    }

    /// <summary>
    /// Unlike removal, this does not check IsBusy and takes no BeginOperation. It starts Guard in
    /// the context returned by InstallerBenutzerKontext.Ermitteln and shows one of three outcomes.
    /// </summary>
    private async Task GuardStartenAsync()
    {
        if (DataContext is not MainViewModel vm) return;
        vm.GuardRueckmeldung.Ausblenden();
        var ausgang = Guard.Starten(InstallerBenutzerKontext.Ermitteln());
        if (ausgang.Ok)
            vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Info,
                "Verwaltung.Guard.Ok.Gestartet", "Verwaltung.Guard.Ok.Gestartet.Text");
        else if (ausgang.Code == "nicht_gestartet" && ausgang.Details is { } nichtGestartet)
            vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                "Verwaltung.Guard.NichtGestartet.Titel", "Verwaltung.Guard.NichtGestartet.Fremd",
                null, nichtGestartet);
        else
            vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                "Verwaltung.Guard.NichtGestartet.Titel", "Verwaltung.Guard.Code." + ausgang.Code);
        // Failures stop here without rereading the stand. Only a successful start waits two
        // seconds before GuardStandLesen runs.
        if (!ausgang.Ok) return;

        await Task.Delay(TimeSpan.FromSeconds(2));
        GuardStandLesen(vm);
    }

    /// <summary>
    /// Order matters: a running Guard is refused before the confirmation dialog, the dialog comes
    /// before BeginOperation, and only then does Abbauen run.
    /// </summary>
    private async Task GuardAbbauenAsync()
    {
        if (DataContext is not MainViewModel vm || vm.IsBusy) return;
        vm.GuardRueckmeldung.Ausblenden();
        // Checking Laeuft first means the user is never asked to confirm a removal that would be
        // refused. The stand is reread so the tab shows the running state.
        if (Guard.Laeuft())
        {
            vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                "Verwaltung.Guard.Laeuft.Titel", "Verwaltung.Guard.Code.laeuft");
            GuardStandLesen(vm);
            return;
        }

        // Declining the dialog returns before BeginOperation, so no busy state is taken and no
        // finally block runs.
        if (!InstallerDialog.JaNein(this, VwT("Verwaltung.Guard.Frage.Titel"),
            VwF("Verwaltung.Guard.Frage.Text", Guard.Ordner),
            DialogArt.Gefahr, VwT("Verwaltung.Guard.Knopf.Entfernen"),
            InstallerDialog.Texte.Abbrechen)) return;

        vm.BeginOperation("Verwaltung.Guard.Vorgang.Entfernen");
        try
        {
            // Abbauen runs on the thread pool. The await resumes on the captured WPF context, so
            // the following view-model updates happen on the UI thread.
            var ausgang = await Task.Run(Guard.Abbauen);
            switch (ausgang.Code)
            {
                case "entfernt":
                    vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Ok, "Verwaltung.Guard.Ok.Entfernt",
                        "Verwaltung.Guard.Ok.Entfernt.Text");
                    break;
                case "laeuft":
                    vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                        "Verwaltung.Guard.Laeuft.Titel", "Verwaltung.Guard.Code.laeuft");
                    break;
                default:
                    vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Guard.Fehler",
                        "Verwaltung.Guard.Code." + ausgang.Code, ausgang.Details);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and their message is shown as details under a null text key.
            InstallerLogService.Error("[Guard] Entfernen fehlgeschlagen", ex);
            vm.GuardRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Guard.Fehler",
                null, ex.Message);
        }
        finally
        {
            // EndOperation runs before the reread, on every path out of the try block.
            vm.EndOperation();
            GuardStandLesen(vm);
        }
    }

    /// <summary>
    /// This is a hard cast, so it throws InvalidCastException when DataContext is not a
    /// MainViewModel, unlike the pattern checks used by the actions.
    /// </summary>
    private VorgangsFortschritt FortschrittGuard => ((MainViewModel)DataContext).FortschrittGuard;

    /// <summary>
    /// Created on first access and then reused for the window's lifetime through ??=.
    /// </summary>
    private RecoveryKomponente Recovery => _recovery ??= new RecoveryKomponente();

    /// <summary>
    /// Reads the installed stand against the current vm.RecoveryFeed. If Lesen throws, the
    /// assignment is skipped and vm.RecoveryStand keeps its previous value.
    /// </summary>
    private void RecoveryStandLesen(MainViewModel vm)
    {
        try
        {
            vm.RecoveryStand = Recovery.Lesen(vm.RecoveryFeed);
            // Missing values are logged as "–" rather than empty, so a null Fassung shows up
            // visibly in the log.
            InstallerLogService.Info(
                $"[Recovery] Installiert: {vm.RecoveryStand.Installiert}, Fassung: {vm.RecoveryStand.Fassung ?? "–"}, " +
                $"läuft: {vm.RecoveryStand.Laeuft}, Feed: {vm.RecoveryFeed.Lage} {vm.RecoveryFeed.Feed?.Fassung}");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Recovery] Stand nicht lesbar", ex);
        }
    }

    /// <summary>
    /// Does nothing when _nurDarstellung is set. With mitFeed, the stand is read, the feed is
    /// fetched, and the stand is read again, so the second Lesen sees the new vm.RecoveryFeed.
    /// </summary>
    private async Task RecoveryStatusAktualisierenAsync(MainViewModel vm, bool mitFeed)
    {
        if (_nurDarstellung) return;
        RecoveryStandLesen(vm);
        if (!mitFeed) return;
        await RecoveryFeedAbfragenAsync(vm);
        RecoveryStandLesen(vm);
    }

    /// <summary>
    /// The aktualisieren flag only changes the log text. Whether this is an install or an update is
    /// decided by stand.Installiert.
    /// </summary>
    private async Task RecoveryEinspielenAsync(bool aktualisieren)
    {
        if (DataContext is not MainViewModel vm || vm.IsBusy) return;
        vm.RecoveryRueckmeldung.Ausblenden();
        var vorgang = VwT("Verwaltung.Vorgang.Recovery");
        // The value returned by BeginOperation is passed to EinspielenAsync as its cancellation
        // argument. A cancel surfaces as the OperationCanceledException handled below.
        var abbruch = vm.BeginOperation("Verwaltung.Vorgang.Recovery");
        // -1d is the same value the progress callback sets for phases that have no percentage.
        FortschrittRecovery.Zeigen(vorgang, VwT("Verwaltung.Recovery.Fragt"), -1d, true);
        try
        {
            // The feed is always fetched fresh here, and the stand is reread against it before any
            // decision is made.
            await RecoveryFeedAbfragenAsync(vm);
            RecoveryStandLesen(vm);
            var feed = vm.RecoveryFeed;
            // A feed that is not ready ends the action here. The return still passes through the
            // finally block below.
            if (!feed.IstBereit)
            {
                RecoveryFeedFehlerZeigen(vm, feed);
                return;
            }

            var angebot = feed.Feed;
            var stand = vm.RecoveryStand;
            // This check comes before the running check, so an up-to-date installation reports
            // "already current" even while it is running.
            if (stand is { Installiert: true, UpdateVerfuegbar: false })
            {
                vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Info,
                    s => s.F("Verwaltung.Recovery.SchonAktuell", angebot.Anzeigename));
                return;
            }
            // Reaching this point means an update is available. An update is not applied while the
            // installed copy is running.
            if (stand is { Installiert: true, Laeuft: true })
            {
                vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                    "Verwaltung.Recovery.Laeuft.Titel", "Verwaltung.Recovery.Code.laeuft");
                return;
            }

            // A null stand or one that is not installed means a fresh install. That is why the log
            // line uses stand?.Fassung.
            var update = stand is { Installiert: true };
            FortschrittRecovery.Titel = VwF(update
                ? "Verwaltung.Recovery.Vorgang.Aktualisieren"
                : "Verwaltung.Recovery.Vorgang.Installieren", angebot.Anzeigename);
            InstallerLogService.Info(
                $"[Recovery] {(update ? "Aktualisieren" : "Installieren")}: {stand?.Fassung ?? "–"} -> {angebot.Fassung} " +
                $"(Knopf: {(aktualisieren ? "Aktualisieren" : "Installieren")}).");
            // The reporter is sized with angebot.Groesse so the download text can show megabytes.
            var ausgang = await Recovery.EinspielenAsync(angebot, RecoveryFortschrittMelder(angebot.Groesse), abbruch);
            RecoveryAusgangZeigen(vm, ausgang, angebot.Anzeigename);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is shown as info and is not logged as an error.
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Info, "Verwaltung.App.Abgebrochen");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Recovery] Einspielen fehlgeschlagen", ex);
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Recovery.Fehler",
                null, ex.Message);
        }
        finally
        {
            // Progress is reset before EndOperation, and the stand is reread last so the tab
            // reflects what actually happened.
            FortschrittRecovery.Zuruecksetzen();
            vm.EndOperation();
            RecoveryStandLesen(vm);
        }
    }

    /// <summary>Fortschritt des Einspielens; beim Laden höchstens alle 100 ms aktualisiert.</summary>
    private IProgress<RecoveryFortschritt> RecoveryFortschrittMelder(long groesse)
    {
        // letzte is captured by the closure and shared by every report from this reporter. It
        // starts at MinValue, so the first download report is always shown.
        var letzte = DateTime.MinValue;
        return new Progress<RecoveryFortschritt>(p =>
        {
            if (p.Phase == RecoveryPhase.Laden)
            {
                var jetzt = DateTime.UtcNow;
                // Only percentages strictly between 0 and 100 are throttled, so 0 and 100 always
                // get through. For example, reports at 0 ms (10 %), 40 ms (12 %) and 120 ms (15 %)
                // show 10 % and 15 % and drop 12 %.
                if (p.Prozent is > 0d and < 100d && (jetzt - letzte).TotalMilliseconds < 100d) return;
                letzte = jetzt;
                FortschrittRecovery.Prozent = p.Prozent;
                // Bytes are converted to MiB. For groesse 52428800 and Prozent 40, the arguments
                // are 20 and 50. A negative Prozent is clamped to 0 for the first value only.
                FortschrittRecovery.Satz = VwF("Verwaltung.Recovery.Laedt",
                    groesse * Math.Max(0d, p.Prozent) / 100d / 1048576d,
                    groesse / 1048576d);
                return;
            }

            // Every non-download phase switches the bar back to indeterminate. Pruefen gets its
            // own text, and any other phase gets the Entpackt text.
            FortschrittRecovery.Prozent = -1d;
            FortschrittRecovery.Satz = VwT(p.Phase == RecoveryPhase.Pruefen
                ? "Verwaltung.Recovery.Prueft"
                : "Verwaltung.Recovery.Entpackt");
        });
    }

    /// <summary>
    /// Does the same mapping as the Guard version, writing to RecoveryRueckmeldung.
    /// RecoveryEinspielenAsync calls it when the feed is not ready.
    /// </summary>
    private static void RecoveryFeedFehlerZeigen(MainViewModel vm, RecoveryFeedErgebnis feed)
    {
        switch (feed.Lage)
        {
            case RecoveryFeedLage.FehltNoch:
                vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Info,
                    "Verwaltung.Recovery.FehltNoch.Titel", "Verwaltung.Recovery.FehltNoch.Text");
                break;
            case RecoveryFeedLage.Abgelehnt:
                var grund = "Verwaltung.Recovery.Grund." + (feed.Grund ?? "inhalt");
                vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Fehler,
                    s => s.T("Verwaltung.Recovery.Fehler"),
                    s => s.F("Verwaltung.Recovery.Hinweis.Abgelehnt", s.T(grund)),
                    feed.Details);
                break;
            default:
                vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Fehler,
                    "Verwaltung.Recovery.Fehler", "Verwaltung.Recovery.Offline.Text", feed.Details);
                break;
        }
    }

    /// <summary>Rückmeldung nach einer Recovery-Aktion im Verwaltungsreiter.</summary>
    private static void RecoveryAusgangZeigen(
        MainViewModel vm, RecoveryAusgang ausgang, string anzeige)
    {
        var rk = vm.RecoveryRueckmeldung;
        // Unknown codes become "Verwaltung.Recovery.Code." plus the code, with the outcome's
        // details attached.
        switch (ausgang.Code)
        {
            case "installiert":
                rk.Zeigen(AnzeigeArt.Ok, s => s.F("Verwaltung.Recovery.Ok.Installiert", anzeige),
                    s => s.T("Verwaltung.Recovery.Ok.Installiert.Text"), ausgang.Details);
                break;
            case "aktualisiert":
                rk.Zeigen(AnzeigeArt.Ok, s => s.F("Verwaltung.Recovery.Ok.Aktualisiert", anzeige),
                    s => s.T("Verwaltung.Recovery.Ok.Aktualisiert.Text"), ausgang.Details);
                break;
            case "laeuft":
                rk.Zeigen(AnzeigeArt.Warnung, "Verwaltung.Recovery.Laeuft.Titel",
                    "Verwaltung.Recovery.Code.laeuft");
                break;
            case "schon_aktuell":
                rk.Zeigen(AnzeigeArt.Info,
                    s => s.F("Verwaltung.Recovery.SchonAktuell", anzeige));
                break;
            default:
                rk.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Recovery.Fehler",
                    "Verwaltung.Recovery.Code." + ausgang.Code, ausgang.Details);
                break;
        }
    }

    /// <summary>
    /// Follows the same pattern as GuardStartenAsync: there is no IsBusy check, and the stand is
    /// reread two seconds after a successful start only.
    /// </summary>
    private async Task RecoveryStartenAsync()
    {
        if (DataContext is not MainViewModel vm) return;
        vm.RecoveryRueckmeldung.Ausblenden();
        var ausgang = Recovery.Starten(InstallerBenutzerKontext.Ermitteln());
        if (ausgang.Ok)
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Info,
                "Verwaltung.Recovery.Ok.Gestartet", "Verwaltung.Recovery.Ok.Gestartet.Text");
        else if (ausgang.Code == "nicht_gestartet" && ausgang.Details is { } nichtGestartet)
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                "Verwaltung.Recovery.NichtGestartet.Titel", "Verwaltung.Recovery.NichtGestartet.Fremd",
                null, nichtGestartet);
        else
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                "Verwaltung.Recovery.NichtGestartet.Titel", "Verwaltung.Recovery.Code." + ausgang.Code);
        if (!ausgang.Ok) return;

        await Task.Delay(TimeSpan.FromSeconds(2));
        RecoveryStandLesen(vm);
    }

    /// <summary>
    /// Uses the same order as GuardAbbauenAsync: refuse while running, confirm, then remove on the
    /// thread pool.
    /// </summary>
    private async Task RecoveryAbbauenAsync()
    {
        if (DataContext is not MainViewModel vm || vm.IsBusy) return;
        vm.RecoveryRueckmeldung.Ausblenden();
        if (Recovery.Laeuft())
        {
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                "Verwaltung.Recovery.Laeuft.Titel", "Verwaltung.Recovery.Code.laeuft");
            RecoveryStandLesen(vm);
            return;
        }

        if (!InstallerDialog.JaNein(this, VwT("Verwaltung.Recovery.Frage.Titel"),
            VwF("Verwaltung.Recovery.Frage.Text", Recovery.Ordner),
            DialogArt.Gefahr, VwT("Verwaltung.Recovery.Knopf.Entfernen"),
            InstallerDialog.Texte.Abbrechen)) return;

        vm.BeginOperation("Verwaltung.Recovery.Vorgang.Entfernen");
        try
        {
            var ausgang = await Task.Run(Recovery.Abbauen);
            switch (ausgang.Code)
            {
                case "entfernt":
                    vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Ok, "Verwaltung.Recovery.Ok.Entfernt",
                        "Verwaltung.Recovery.Ok.Entfernt.Text");
                    break;
                // daten_bleiben still counts as a removal and uses the Ok title. Its code-specific
                // text is shown with the outcome's details as the fifth argument.
                case "daten_bleiben":
                    vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Ok, "Verwaltung.Recovery.Ok.Entfernt",
                        "Verwaltung.Recovery.Code.daten_bleiben", null, ausgang.Details);
                    break;
                case "laeuft":
                    vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Warnung,
                        "Verwaltung.Recovery.Laeuft.Titel", "Verwaltung.Recovery.Code.laeuft");
                    break;
                default:
                    vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Recovery.Fehler",
                        "Verwaltung.Recovery.Code." + ausgang.Code, ausgang.Details);
                    break;
            }
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Recovery] Entfernen fehlgeschlagen", ex);
            vm.RecoveryRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Recovery.Fehler",
                null, ex.Message);
        }
        finally
        {
            vm.EndOperation();
            RecoveryStandLesen(vm);
        }
    }

    /// <summary>
    /// A hard cast, like FortschrittGuard, so it requires a MainViewModel as DataContext.
    /// </summary>
    private VorgangsFortschritt FortschrittRecovery => ((MainViewModel)DataContext).FortschrittRecovery;

    /// <summary>
    /// Created on first access and reused through ??=.
    /// </summary>
    private SchnittstelleKomponente Schnittstelle => _schnittstelle ??= new SchnittstelleKomponente();

    /// <summary>
    /// Reads the stand against vm.GeladenerFeed and logs the whole stand object. On an exception,
    /// SchnittstelleStand keeps its previous value.
    /// </summary>
    private void SchnittstelleStatusAktualisieren(MainViewModel vm)
    {
        try
        {
            vm.SchnittstelleStand = Schnittstelle.Lesen(vm.GeladenerFeed);
            InstallerLogService.Info($"[Schnittstelle] {vm.SchnittstelleStand}");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Schnittstelle] Stand nicht lesbar", ex);
        }
    }

    /// <summary>Ob die Schnittstelle auf diesem Rechner installiert oder als Dienst vorhanden ist.</summary>
    private bool SchnittstelleAufDiesemRechner(MainViewModel vm)
    {
        // Refreshes first, so the answer reflects the machine now. A stand that was never read
        // successfully stays null and yields false.
        SchnittstelleStatusAktualisieren(vm);
        var stand = vm.SchnittstelleStand;
        return stand is not null && (stand.Installiert || stand.DienstVorhanden);
    }

    private async Task SchnittstelleInstallierenAsync()
    {
        if (DataContext is not MainViewModel vm || vm.IsBusy) return;
        vm.SchnittstelleRueckmeldung.Ausblenden();

        // The runtime check runs before BeginOperation. A missing ASP.NET Core package, checked
        // with the argument 10, ends the action with an error without taking the busy state.
        if (!Services.DotNetLaufzeitService.IstPaketVorhanden(
                Services.DotNetLaufzeit.BenoetigtePakete
                        .First(p => p.FreigabeName == "Microsoft.AspNetCore.App"),
                10))
        {
            vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Fehler,
                "Verwaltung.Schnittstelle.Fehler",
                "Verwaltung.Schnittstelle.Code.laufzeit_fehlt");
            return;
        }

        var abbruch = vm.BeginOperation("Verwaltung.Vorgang.Schnittstelle");
        // This loading message is a placeholder. Every path below replaces it with a result
        // message.
        vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Info, "Verwaltung.Schnittstelle.Laedt");
        try
        {
            var ausgang = await Schnittstelle.PaketEinspielenAsync(vm.GeladenerFeed, abbruch);
            if (!ausgang.Ok)
            {
                SchnittstelleFehlerZeigen(vm, ausgang);
                return;
            }

            // Setup is only launched after the package was installed successfully, and it receives
            // the installer's current language.
            var einrichtung = Schnittstelle.EinrichtungStarten(InstallerSprache.Instanz.Sprache);
            if (einrichtung.Ok)
                vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Ok,
                    "Verwaltung.Schnittstelle.Ok.Installiert",
                    "Verwaltung.Schnittstelle.Ok.Installiert.Text");
            else
                SchnittstelleFehlerZeigen(vm, einrichtung);
        }
        catch (OperationCanceledException)
        {
            vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Info, "Verwaltung.App.Abgebrochen");
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Schnittstelle] Installieren fehlgeschlagen", ex);
            vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Fehler,
                "Verwaltung.Schnittstelle.Fehler", null, ex.Message);
        }
        finally
        {
            vm.EndOperation();
            SchnittstelleStatusAktualisieren(vm);
        }
    }

    /// <summary>Einrichtung der Schnittstelle ohne erneutes Installieren öffnen.</summary>
    private void SchnittstelleEinrichtungOeffnen()
    {
        // Runs synchronously without BeginOperation, since it only launches the setup and shows
        // the result.
        if (DataContext is not MainViewModel vm || vm.IsBusy) return;
        var ausgang = Schnittstelle.EinrichtungStarten(InstallerSprache.Instanz.Sprache);
        if (ausgang.Ok)
            vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Info,
                "Verwaltung.Schnittstelle.Ok.Gestartet");
        else
            SchnittstelleFehlerZeigen(vm, ausgang);
    }

    /// <summary>Dienst, Programm und Einstellungen der Schnittstelle nach Rückfrage entfernen.</summary>
    private async Task SchnittstelleAbbauenAsync()
    {
        if (DataContext is not MainViewModel vm || vm.IsBusy) return;
        vm.SchnittstelleRueckmeldung.Ausblenden();
        // The question names both Ordner and DatenOrdner, since removal covers program, service
        // and settings.
        if (!InstallerDialog.JaNein(this, VwT("Verwaltung.Schnittstelle.Frage.Titel"),
            VwF("Verwaltung.Schnittstelle.Frage.Text", Schnittstelle.Ordner, Schnittstelle.DatenOrdner),
            DialogArt.Gefahr, VwT("Verwaltung.Schnittstelle.Knopf.Entfernen"),
            InstallerDialog.Texte.Abbrechen)) return;

        vm.BeginOperation("Verwaltung.Schnittstelle.Vorgang.Entfernen");
        try
        {
            // Abbauen hält den Dienst selbst an; was nicht ging, nennt sein Code.
            var ausgang = await Task.Run(Schnittstelle.Abbauen);
            // Only Codes.Entfernt counts as success. Every other code goes to
            // SchnittstelleFehlerZeigen.
            if (ausgang.Code == SchnittstelleKomponente.Codes.Entfernt)
                vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Ok, "Verwaltung.Schnittstelle.Ok.Entfernt",
                    "Verwaltung.Schnittstelle.Ok.Entfernt.Text");
            else
                SchnittstelleFehlerZeigen(vm, ausgang);
        }
        catch (Exception ex)
        {
            InstallerLogService.Error("[Schnittstelle] Entfernen fehlgeschlagen", ex);
            vm.SchnittstelleRueckmeldung.Zeigen(AnzeigeArt.Fehler, "Verwaltung.Schnittstelle.Fehler",
                null, ex.Message);
        }
        finally
        {
            // EndOperation runs first, then the stand is reread so the tab shows whether anything
            // is left on this machine.
            vm.EndOperation();
            SchnittstelleStatusAktualisieren(vm);
        }
    }
}
