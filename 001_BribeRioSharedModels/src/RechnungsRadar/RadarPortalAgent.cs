/*
 * Runs one automated invoice fetch through a browser. Each loop pass reads the current page,
 * checks its URL and hands a pending download to the import callback. It pauses for a user login
 * or stops for a captcha; otherwise it asks the decision component for the next action and
 * executes it after a safety check. The local helper Zustand writes every outcome into both the
 * RadarAbholung record and the returned result, and ZustandGeaendert fires on each state change
 * and each logged step. The run allows at most 12 executed actions and 90 seconds of automatic
 * time, which excludes the login wait of up to three minutes.
 */
using System;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.RechnungsRadar;

public sealed class RadarPortalAgent
{
    public event EventHandler? ZustandGeaendert;

    private readonly IRadarBrowser _browser;
    private readonly IRadarPortalEntscheider _ki;
    /// <summary>
    /// Returns true when the download was accepted as the matching invoice; false leaves the fetch
    /// open for review and fails the run.
    /// </summary>
    private readonly Func<RadarPortalDownload, System.Threading.CancellationToken, Task<bool>> _import;

    public RadarPortalAgent(
        IRadarBrowser browser,
        IRadarPortalEntscheider ki,
        Func<RadarPortalDownload, System.Threading.CancellationToken, Task<bool>> import)
    {
        _browser = browser;
        _ki = ki;
        _import = import;
    }

    public async Task<RadarPortalLaufErgebnis> HoleAsync(RadarAbholung abholung, RadarPortalProfil profil, System.Threading.CancellationToken ct = default)
    {
        int schritte = 0, downloads = 0;
        bool begonnen = false;
        var zeitlimit = System.Diagnostics.Stopwatch.StartNew();
        var r = new RadarPortalLaufErgebnis();
        // Usage counters are optional; start values are captured so the result reports only this
        // run, e.g. 40 calls before and 47 after give KiAufrufe 7.
        var verbrauch = _ki as IRadarPortalVerbrauch;
        int startAufrufe = verbrauch?.KiAufrufe ?? 0;
        int startEingabe = verbrauch?.EingabeTokens ?? 0;
        int startAusgabe = verbrauch?.AusgabeTokens ?? 0;
        // Sets state and reason on the record and the result together and refreshes step, download
        // and usage counts, so the result is current only after its last call.
        void Zustand(RadarAbholZustand z, string grund)
        {
            abholung.Zustand = z;
            abholung.LetzterFehler = grund;
            r.Zustand = z;
            r.Grund = grund;
            r.Schritte = schritte;
            r.Downloads = downloads;
            r.KiAufrufe = (verbrauch?.KiAufrufe ?? 0) - startAufrufe;
            r.EingabeTokens = (verbrauch?.EingabeTokens ?? 0) - startEingabe;
            r.AusgabeTokens = (verbrauch?.AusgabeTokens ?? 0) - startAusgabe;
            ZustandGeaendert?.Invoke(this, EventArgs.Empty);
        }
        // Appends a log step with a screenshot; a failed screenshot, including its 8-second limit,
        // only adds a note to the step text, while cancellation of the caller's token is rethrown.
        async Task Belegen(string aktion, string url, string grund)
        {
            var bild = "";
            // Ein fremdes oder angehaltenes Portal darf die Besuchsgrenze nicht
            // in einer unbegrenzten Screenshot-Aufnahme einfrieren lassen.
            using var bildLimit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            bildLimit.CancelAfter(TimeSpan.FromSeconds(8));
            try { bild = await _browser.ScreenshotAsync(bildLimit.Token).WaitAsync(bildLimit.Token); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { grund += " Screenshot nicht verfuegbar: " + ex.Message; }
            abholung.ScreenshotPfad = bild;
            abholung.Protokoll.Add(new RadarPortalSchritt { Aktion = aktion, Url = url, ScreenshotPfad = bild, Ergebnis = grund });
            ZustandGeaendert?.Invoke(this, EventArgs.Empty);
        }

        try
        {
            var fehler = RadarPortalSicherheitsRegeln.PruefeStart(abholung, profil);
            if (fehler != null)
            {
                // A failed start check keeps the states Geholt, Pruefen and VomNutzerAbgelehnt and
                // otherwise resets to Offen; begonnen stays false, so Versuche is not raised.
                Zustand(abholung.Zustand is RadarAbholZustand.Geholt or RadarAbholZustand.Pruefen or RadarAbholZustand.VomNutzerAbgelehnt
                    ? abholung.Zustand : RadarAbholZustand.Offen, fehler);
                return r;
            }
            begonnen = true;
            Zustand(RadarAbholZustand.LaeuftAutomatisch, "");
            for (int i = 0; i <= 12; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (zeitlimit.Elapsed >= TimeSpan.FromSeconds(90)) throw new InvalidOperationException("Zeitlimit von 90 Sekunden erreicht.");
                using var aktionsLimit = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each pass gets only what remains of the 90-second budget, e.g. after 70 seconds
                // the page read and all later calls get 20 seconds. Expiry surfaces as
                // OperationCanceledException and is reported as the 90-second limit.
                aktionsLimit.CancelAfter(TimeSpan.FromSeconds(90) - zeitlimit.Elapsed);
                var aktionsToken = aktionsLimit.Token;
                var seite = await _browser.LiesSeiteAsync(aktionsToken).WaitAsync(aktionsToken);
                // A failing URL check takes precedence over a page error reported by the browser;
                // either one fails the run.
                fehler = RadarPortalSicherheitsRegeln.PruefeUrl(seite.Url, abholung, profil, false) ?? (string.IsNullOrEmpty(seite.Fehler) ? null : seite.Fehler);
                if (fehler != null) throw new InvalidOperationException(fehler);

                var downloadsSeite = await _browser.NimmDownloadsAsync(aktionsToken).WaitAsync(aktionsToken);
                // Only the first download of a page is handled: if it is imported the run ends as
                // Geholt, and otherwise it throws; a file that fails the checks is discarded and
                // logged first.
                foreach (var datei in downloadsSeite)
                {
                    fehler = RadarPortalSicherheitsRegeln.PruefeUrl(datei.Url, abholung, profil, false) ?? RadarPortalSicherheitsRegeln.PruefeDownload(datei);
                    if (fehler != null)
                    {
                        await _browser.VerwerfeDownloadAsync(datei, aktionsToken);
                        await Belegen("Download verworfen", seite.Url, fehler);
                        throw new InvalidOperationException(fehler);
                    }
                    bool uebernommen = await _import.Invoke(datei, aktionsToken).WaitAsync(aktionsToken);
                    await Belegen("Download geprueft", seite.Url, uebernommen
                        ? "Rechnung geprueft und abgelegt."
                        : "Datei ist noch nicht als passende Rechnung bestaetigt; bleibt zur Pruefung.");
                    if (uebernommen) { downloads++; Zustand(RadarAbholZustand.Geholt, ""); return r; }
                    throw new InvalidOperationException("Download bleibt zur Rechnungs-/Adressatenpruefung offen.");
                }

                // A captcha switches the profile object itself to manual mode and ends the run as
                // AnmeldungNoetig without counting an attempt.
                if (seite.CaptchaNoetig)
                {
                    profil.Modus = RadarPortalModus.Manuell;
                    profil.Hinweis = "Captcha erfordert manuelle Bedienung.";
                    await Belegen("Manuell", seite.Url, profil.Hinweis);
                    Zustand(RadarAbholZustand.AnmeldungNoetig, profil.Hinweis);
                    return r;
                }
                // Two-factor prompts always pause the run; login pages pause it only when the
                // profile is not in AutomatischMitLogin mode.
                if (seite.ZweiFaktorNoetig || (seite.IstLoginSeite && profil.Modus != RadarPortalModus.AutomatischMitLogin))
                {
                    await Belegen("Anmeldung abwarten", seite.Url, "Nutzer uebernimmt die Anmeldung; hoechstens drei Minuten.");
                    Zustand(RadarAbholZustand.AnmeldungNoetig, "Anmeldung oder Zwei-Faktor-Code im sichtbaren Browser erforderlich.");
                    // Stopping the 90-second clock keeps the user's login time out of the budget.
                    // When the three-minute wait expires, angemeldet is false, while caller
                    // cancellation still propagates.
                    zeitlimit.Stop();
                    bool angemeldet; using var warten = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                    warten.CancelAfter(TimeSpan.FromMinutes(3));
                    try { angemeldet = await _browser.WarteAufAnmeldungAsync(TimeSpan.FromMinutes(3), warten.Token).WaitAsync(warten.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { angemeldet = false; }
                    zeitlimit.Start();
                    // Without a login the run ends in the AnmeldungNoetig state already set above.
                    if (!angemeldet) return r;
                    Zustand(RadarAbholZustand.LaeuftAutomatisch, "");
                    // Decrementing i keeps the login wait from using up one of the 12 action
                    // steps.
                    i--; continue;
                }
                // Every pass that reaches this point has executed one action, so i == 12 means 12
                // actions ran without an imported invoice.
                if (i == 12) throw new InvalidOperationException("Schrittlimit von 12 Aktionen erreicht.");
                var aktion = await _ki.NaechsteAktionAsync(seite, abholung, profil.Modus == RadarPortalModus.AutomatischMitLogin, aktionsToken).WaitAsync(aktionsToken);
                fehler = RadarPortalSicherheitsRegeln.PruefeAktion(aktion, seite, abholung, profil);
                if (fehler != null)
                {
                    await Belegen("Aktion gesperrt", seite.Url, fehler);
                    throw new InvalidOperationException(fehler);
                }
                schritte++;
                await Belegen(aktion.Art + (aktion.Kennung.Length > 0 ? "(" + aktion.Kennung + ")" : ""), seite.Url, aktion.Grund);
                // A 'fertig' or 'abbruch' action is counted and logged but still ends the run as
                // failed, since only an imported download sets Geholt.
                if (aktion.Art is "fertig" or "abbruch") throw new InvalidOperationException("Keine gepruefte Rechnung heruntergeladen. " + aktion.Grund);
                await _browser.FuehreAusAsync(aktion, aktionsToken).WaitAsync(aktionsToken);
            }
        }
        catch (RadarPortalAnmeldungException ex)
        {
            Zustand(RadarAbholZustand.AnmeldungNoetig, ex.Message);
            abholung.Protokoll.Add(new RadarPortalSchritt { Aktion = "Anmeldung erforderlich", Url = abholung.Url, Ergebnis = r.Grund });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // User cancellation resets the fetch to Offen without raising Versuche, so it can be
            // taken over manually.
            Zustand(RadarAbholZustand.Offen, "Automatik vom Nutzer angehalten; manuelle Uebernahme moeglich.");
            abholung.Protokoll.Add(new RadarPortalSchritt { Aktion = "Abbruch", Url = abholung.Url, Ergebnis = r.Grund });
        }
        catch (Exception ex)
        {
            // Only failures after a passed start check increment Versuche; login exceptions and
            // user cancellation leave it unchanged.
            if (begonnen) abholung.Versuche++;
            Zustand(RadarAbholZustand.Fehlgeschlagen, ex is OperationCanceledException ? "Zeitlimit von 90 Sekunden erreicht." : ex.Message);
            abholung.Protokoll.Add(new RadarPortalSchritt { Aktion = "Abbruch", Url = abholung.Url, Ergebnis = r.Grund });
        }
        // The early returns inside the try skip this final notification, having already notified
        // through Zustand.
        ZustandGeaendert?.Invoke(this, EventArgs.Empty);
        return r;
    }
}
