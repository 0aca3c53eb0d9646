/*
 * Downloads, verifies, updates and removes the per-user MCP server package for Claude, and
 * registers its executable in the Claude Desktop configuration files. Static helpers load the
 * update feed and reduce it to one McpGrund. InstallierenAsync uses that reason to choose between
 * downloading a newer package and only checking the server already present; either path then
 * optionally registers ExePfad. When a store package is in play, the folder and executable come
 * from it, nothing is downloaded or deleted, and only the bundled server is checked and
 * registered. Status and Entfernen count or remove only configuration entries whose command equals
 * ExePfad, ignoring case.
 */
using System.Net.Http;
using System.Text.Json;
using BribeRio.SharedModels.Ki;
using BribeRio.SharedModels.Steuerung;
using BribeRio.SharedModels.Update;

namespace BribeRio.SharedModels.Mcp;

public sealed class McpEinrichtung
{
    public string Ordner { get; }
    /// <summary>
    /// Prefers the store package's alias path; otherwise the executable inside Ordner.
    /// </summary>
    public string ExePfad => _imPaket?.AliasPfad ?? McpPaketOrte.Exe(Ordner);
    public bool ImStorePaket => _imPaket is not null;

    private readonly HttpClient _http;
    private readonly string _appData;
    private readonly string _localAppData;
    private readonly string _eigeneDaten;
    private readonly Func<string, TimeSpan, string?> _versionAbfrage;
    private readonly KiUmgebung _kiUmgebung;
    private readonly McpImPaket? _imPaket;

    public McpEinrichtung(
        HttpClient? http = null,
        string? ordner = null,
        string? appData = null,
        string? localAppData = null,
        Func<string, TimeSpan, string?>? versionAbfrage = null,
        KiUmgebung? kiUmgebung = null,
        McpImPaket? imPaket = null)
    {
        _http = http ?? GemeinsamerClient.Value;
        _versionAbfrage = versionAbfrage ?? VersionAbfragen;
        // The store package is detected automatically only when no folder is passed. An explicitly
        // passed imPaket still wins over a given folder.
        _imPaket = imPaket ?? (ordner is null ? McpImPaket.Aktuell() : null);
        // Folder precedence is store package folder, then the given folder, then the per-user
        // default.
        Ordner = _imPaket?.Ordner ?? ordner ?? McpPaketOrte.StandardOrdner;
        _appData = appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _localAppData = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Falls back to the app's own LocalAppData location rather than Environment's. It is only
        // used for the control-release file that Status checks.
        _eigeneDaten = localAppData ?? Verteilung.AppDatenOrte.LocalAppData;
        // If either data folder is overridden, the KI environment is built from those folders
        // instead of the current account.
        _kiUmgebung = kiUmgebung ?? (appData is null && localAppData is null
            ? KiUmgebung.Aktuell()
            : KiUmgebung.Aus(_appData, _localAppData));
    }

    /// <summary>
    /// Matches feed JSON property names regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions FeedLesen = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Teilt LoadAsync den einen Client, damit Zeitgrenzen greifen.</summary>
    private static readonly Lazy<HttpClient> GemeinsamerClient = new(
        () => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });

    /// <summary>
    /// Uses the default publisher list for the signature check.
    /// </summary>
    public static Task<VersionDesktopModel?> FeedLadenAsync(HttpClient http, CancellationToken ct) =>
        FeedLadenAsync(http, UpdateFeedSignatur.Herausgeber, ct);

    /// <summary>Feed nur lesen — scheitert er, gilt auf diesem Stand nichts als angeboten.</summary>
    public static async Task<VersionDesktopModel?> FeedLadenAsync(
        HttpClient http, IReadOnlyList<UpdateHerausgeber> herausgeber, CancellationToken ct)
    {
        // Any failure while loading, checking or parsing yields null, which PaketGrund reports as
        // DienstNichtErreichbar.
        try
        {
            var json = await UpdateQuelle.LadeFeedGeprueftAsync(http, herausgeber, ct).ConfigureAwait(false);
            return FeedLesenAus(json);
        }
        catch
        {
            return null;
        }
    }

    public static VersionDesktopModel? FeedLesenAus(string? json)
    {
        // Blank or malformed JSON returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<VersionDesktopModel>(json!, FeedLesen); }
        catch { return null; }
    }

    /// <summary>Warum ein Paket nicht verwendet wird oder keins gefunden wurde.</summary>
    public static McpGrund PaketGrund(VersionDesktopModel? feed)
    {
        // Checks run in a fixed order and the first failure wins. A feed offering 0.2.0 from a
        // foreign URL therefore reports ZuAlt, not FremdeQuelle.
        if (feed is null)
            return McpGrund.DienstNichtErreichbar;
        if (string.IsNullOrWhiteSpace(feed.McpUrl) || string.IsNullOrWhiteSpace(feed.McpVersion))
            return McpGrund.NichtAngeboten;
        if (VersionsVergleich.Lies(feed.McpVersion) is null)
            return McpGrund.FassungUnlesbar;
        if (VersionsVergleich.IstNeuer(McpPaketOrte.MindestVersion, feed.McpVersion))
            return McpGrund.ZuAlt;
        if (!UpdateQuelle.IstErlaubt(feed.McpUrl))
            return McpGrund.FremdeQuelle;
        if (string.IsNullOrWhiteSpace(feed.McpSha256))
            return McpGrund.OhnePruefsumme;
        return McpGrund.Keiner;
    }

    /// <summary>Warum kein Server eingerichtet wird — ohne Umschweife.</summary>
    public static string? PaketFehler(VersionDesktopModel? feed) => PaketGrund(feed) switch
    {
        McpGrund.Keiner => null,
        McpGrund.DienstNichtErreichbar => "Der Update-Dienst ist nicht erreichbar.",
        McpGrund.NichtAngeboten => "Der Update-Dienst bietet BribeRio für Claude noch nicht an.",
        McpGrund.FassungUnlesbar => "Die angebotene Fassung „" + feed!.McpVersion + "“ ist nicht lesbar.",
        McpGrund.ZuAlt => "Die angebotene Fassung " + feed!.McpVersion + " ist zu alt (mindestens " + McpPaketOrte.MindestVersion + ").",
        McpGrund.FremdeQuelle => "Die Paketadresse liegt nicht beim BribeRio-Update-Dienst.",
        McpGrund.OhnePruefsumme => "Zum Paket fehlt die Prüfsumme (SHA-256).",
        var andere => andere.ToString(),
    };

    /// <summary>Zieht das Paket nach, sobald der Dienst unterstützt, Update signiert und App-Stand reicht.</summary>
    public static bool SollAutomatischAktualisieren(McpPaketStand? stand, VersionDesktopModel? feed, string appVersion)
    {
        // Requires an installed package and a feed with no faults. With installed 0.3.1, feed
        // 0.4.0, McpMinAppVersion 2.5.0 and app 2.4.0, the minimum is newer than the app, so the
        // result is false; with app 2.5.0 it is true.
        if (stand is null || PaketFehler(feed) is not null) return false;
        if (!VersionsVergleich.IstNeuer(feed!.McpVersion, stand.Version)) return false;
        return string.IsNullOrWhiteSpace(feed.McpMinAppVersion)
            || !VersionsVergleich.IstNeuer(feed.McpMinAppVersion, appVersion);
    }

    public McpStatus Status(VersionDesktopModel? feed)
    {
        var stand = McpPaketStand.Lies(Ordner);
        // Always false inside a store package, so Status never reports an update there.
        var signiert = _imPaket is null && PaketFehler(feed) is null;
        // An unreadable or missing config file counts as not registered rather than failing
        // Status.
        var notiert = ClaudeDesktopKonfiguration.Pfade(_appData, _localAppData).Any(p =>
        {
            try
            {
                return File.Exists(p)
                    && string.Equals(
                        ClaudeDesktopKonfiguration.EingetragenerBefehl(File.ReadAllText(p)),
                        ExePfad, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        });
        return new McpStatus(
            Ordner,
            Installiert: stand is not null,
            InstallierteVersion: stand?.Version,
            FeedVersion: feed?.McpVersion,
            FeedBietetPaket: signiert,
            UpdateVerfuegbar: stand is not null && signiert
                && VersionsVergleich.IstNeuer(feed!.McpVersion, stand.Version),
            Eingetragen: notiert,
            ClaudeGefunden: ClaudeDesktopKonfiguration.ClaudeGefunden(_appData, _localAppData),
            SteuerungAktiv: SteuerungsFreigabe.IstAktiv(
                Path.Combine(_eigeneDaten, "BribeRio", "claude-steuerung.json")));
    }

    /// <param name="feed">Zuvor geprüftes Feed (Signatur, HTTPS-Hosts).</param>
    public async Task<McpEinrichtungsErgebnis> InstallierenAsync(
        VersionDesktopModel feed,
        bool inClaudeEintragen,
        IProgress<(int Prozent, string Text)>? fortschritt,
        CancellationToken ct)
    {
        var vorhanden = McpPaketStand.Lies(Ordner);

        // Store-Paket: der Server gehört zum Programm und ist bereits da.
        if (_imPaket is not null && vorhanden is null)
            return new McpEinrichtungsErgebnis(false,
                "Im Store-Paket fehlt BribeRio für Claude (" + Ordner + ").",
                false, null, McpGrund.InstallationFehlgeschlagen);

        // In a store package the feed is ignored by forcing a non-Keiner reason. With a package
        // present, this sends control to the verify-only branch.
        var grund = _imPaket is not null ? McpGrund.NichtAngeboten : PaketGrund(feed);
        // Keeps the existing package when the feed is unusable or not newer. With 0.4.0 installed
        // and a valid feed offering 0.4.0, the server is only checked and registered; with 0.5.0
        // offered it is downloaded.
        var schonDa = vorhanden is not null
            && (grund != McpGrund.Keiner || !VersionsVergleich.IstNeuer(feed.McpVersion, vorhanden.Version));
        // No package and no usable feed: fail with the feed's own reason.
        if (!schonDa && grund != McpGrund.Keiner)
            return new McpEinrichtungsErgebnis(false, PaketFehler(feed), false, null, grund);

        var hinweise = new List<string>();
        var geaendert = false;
        string version;

        if (schonDa)
        {
            // Store-Paket oder Server liegt schon: nur eintragen.
            version = vorhanden!.Version;
            fortschritt?.Report((70, "BribeRio für Claude " + version + " ist installiert."));
            // Cleanup is skipped in a store package, whose folder belongs to the program.
            if (_imPaket is null) McpPaketInstallation.AlteDateienAufraeumen(Ordner);
            fortschritt?.Report((80, "Start wird geprüft …"));
            // Moves the blocking version probe off the caller's thread. The token only stops the
            // probe from starting; once running, the probe stops at its own 20-second limit.
            var gemeldet = await Task.Run(() => _versionAbfrage(ExePfad, TimeSpan.FromSeconds(20)), ct)
                .ConfigureAwait(false);
            // The server must report exactly the recorded version, otherwise the result is
            // StartetNicht.
            if (!VersionsVergleich.IstGleich(gemeldet, version))
                return new McpEinrichtungsErgebnis(false,
                    "BribeRio für Claude " + version + " ist installiert, startet aber nicht.",
                    false, new[] { StartHinweis(gemeldet, version, _imPaket is not null) }, McpGrund.StartetNicht);
        }
        else
        {
            var version0 = feed.McpVersion.Trim();
            // A fresh Guid keeps concurrent downloads of the same version from sharing a file; the
            // finally block deletes it.
            var zip = Path.Combine(Path.GetTempPath(), $"BribeRio-MCP_{version0}_{Guid.NewGuid():N}.zip");
            try
            {
                fortschritt?.Report((0, "BribeRio für Claude " + version0 + " wird geladen …"));
                // Maps download percent onto 0–60 of the overall bar, so 50 % downloaded reports
                // 30.
                var meldung = new Progress<double>(p =>
                    fortschritt?.Report(((int)(p * 0.6), "Wird geladen … " + (int)p + " %")));
                await UpdateQuelle.LadeAsync(_http, feed.McpUrl!, zip, meldung, ct).ConfigureAwait(false);
                fortschritt?.Report((65, "Wird installiert und geprüft …"));
                // The verification callback assigns gemeldet, so the version the server last
                // reported is available for StartHinweis after installation.
                var version1 = version0;
                string? gemeldet = null;
                // Dreck im Ordner fängt der Antwort-Test im Ordner nebenan ab.
                var inst = await Task.Run(
                    () => McpPaketInstallation.Installiere(zip, Ordner, version0, feed.McpSha256!, feed.McpUrl,
                        exe => VersionsVergleich.IstGleich(
                            gemeldet = _versionAbfrage(exe, TimeSpan.FromSeconds(20)), version1)),
                    ct).ConfigureAwait(false);
                // Checked before Erfolg so that a server that won't start gets the specific start
                // hint instead of the generic failure.
                if (inst.StartetNicht)
                    return new McpEinrichtungsErgebnis(false, inst.Meldung, false,
                        new[] { StartHinweis(gemeldet, version1, false) }, McpGrund.StartetNicht);
                if (!inst.Erfolg)
                    return new McpEinrichtungsErgebnis(false, inst.Meldung, false, null, McpGrund.InstallationFehlgeschlagen);
                geaendert = true;
                if (inst.AlteDateienNochInBenutzung)
                    hinweise.Add("Claude benutzt noch die bisherige Fassung — Claude Desktop neu starten, dann gilt die neue.");
                version = version0;
            }
            catch (OperationCanceledException)
            {
                // Cancellation during download or installation maps to Abgebrochen; any other
                // exception maps to LadenFehlgeschlagen with its message.
                return new McpEinrichtungsErgebnis(false, "Abgebrochen.", false, null, McpGrund.Abgebrochen);
            }
            catch (Exception ex)
            {
                return new McpEinrichtungsErgebnis(false, "Laden fehlgeschlagen: " + ex.Message, false, null, McpGrund.LadenFehlgeschlagen);
            }
            finally { try { if (File.Exists(zip)) File.Delete(zip); } catch { } }
        }

        // Runs after both branches. Registration failures become hints only, and the overall
        // result stays successful.
        if (inClaudeEintragen)
        {
            if (!ClaudeDesktopKonfiguration.ClaudeGefunden(_appData, _localAppData))
                hinweise.Add("Claude Desktop ist auf diesem Konto nicht installiert — nach der Installation hier „In Claude eintragen“ wählen.");
            else
            {
                fortschritt?.Report((90, "Wird in Claude Desktop eingetragen …"));
                foreach (var pfad in ClaudeDesktopKonfiguration.Pfade(_appData, _localAppData))
                {
                    var ergebnis = ClaudeDesktopKonfiguration.Eintragen(pfad, ExePfad);
                    // Only a new entry counts as a change; the "already registered" message is
                    // compared literally.
                    if (!ergebnis.Erfolg) hinweise.Add(ergebnis.Meldung + " (" + pfad + ")");
                    else if (ergebnis.Meldung != "Bereits eingetragen.") geaendert = true;
                }
            }
        }

        fortschritt?.Report((100, "Fertig."));
        return new McpEinrichtungsErgebnis(true,
            "BribeRio für Claude " + version + " ist eingerichtet.", geaendert, hinweise, McpGrund.Keiner);
    }

    /// <summary>
    /// Distinguishes a server that answered with the wrong version from one that gave no answer.
    /// The no-answer text depends on whether it is the bundled server.
    /// </summary>
    private static string StartHinweis(string? gemeldet, string version, bool imPaket)
    {
        if (gemeldet is not null)
            return $"Der Server meldet Fassung {gemeldet} statt {version}.";
        return imPaket
            ? "Der mitgelieferte Server startet nicht (Ausführungsalias unter Einstellungen › Apps › Erweiterte App-Einstellungen › App-Ausführungsaliase)."
            : "Der Server startet nicht. Fehlt die .NET-10-Laufzeit? (Der BribeRio-Installer richtet sie ein.)";
    }

    public McpEinrichtungsErgebnis Entfernen(bool austragen)
    {
        var hinweise = new List<string>();
        if (austragen)
        {
            foreach (var pfad in ClaudeDesktopKonfiguration.Pfade(_appData, _localAppData))
            {
                // Skips entries that point elsewhere, so other servers registered under the same
                // file stay untouched.
                if (!File.Exists(pfad)) continue;
                // Nur entfernen, was wirklich auf unseren Server zeigt.
                if (!string.Equals(ClaudeDesktopKonfiguration.EingetragenerBefehl(File.ReadAllText(pfad)), ExePfad,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                var ergebnis = ClaudeDesktopKonfiguration.Austragen(pfad);
                if (!ergebnis.Erfolg) hinweise.Add(ergebnis.Meldung + " (" + pfad + ")");
            }
            // Also removes ExePfad from the other AI programs known to the KI environment;
            // failures are reported by program name.
            foreach (var r in new KiProgrammeEinrichtung(_kiUmgebung).UeberallAustragen(ExePfad).Where(a => !a.Erfolg))
                hinweise.Add(r.Programm.Name + ": " + r.Meldung);
        }
        // Im Store-Paket gehört der Server zum Programm — nicht löschen.
        if (_imPaket is not null)
            return new McpEinrichtungsErgebnis(true,
                "BribeRio für Claude gehört zum Store-Paket und bleibt installiert.",
                austragen, hinweise, McpGrund.Keiner);
        // Reached only outside a store package; a removal blocked by files still in use adds its
        // message as a hint.
        var entfernt = McpPaketInstallation.Entferne(Ordner);
        if (entfernt.AlteDateienNochInBenutzung)
            hinweise.Add(entfernt.Meldung);
        return new McpEinrichtungsErgebnis(entfernt.Erfolg,
            entfernt.Erfolg ? "BribeRio für Claude wurde entfernt." : entfernt.Meldung,
            true, hinweise, entfernt.Erfolg ? McpGrund.Keiner : McpGrund.EntfernenFehlgeschlagen);
    }

    /// <summary>Stdin geschlossen, Stdout leer, weiter — liest Claude genauso.</summary>
    public static string? VersionAbfragen(string exe, TimeSpan zeit) =>
        VersionAbfragenAsync(exe, zeit, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Runs the executable with --version and returns the first line of its trimmed stdout. It
    /// returns null on a missing file, failed start, timeout, non-zero exit code, empty output or
    /// any exception. Output "0.4.0\r\nbuild" yields "0.4.0", because the \r is trimmed after
    /// splitting.
    /// </summary>
    public static async Task<string?> VersionAbfragenAsync(string exe, TimeSpan zeit, CancellationToken ct)
    {
        if (!File.Exists(exe)) return null;
        try
        {
            using var prozess = new System.Diagnostics.Process();
            prozess.StartInfo = new System.Diagnostics.ProcessStartInfo(exe, "--version")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            };
            if (!prozess.Start()) return null;
            // Claude hält stdin auf — der Server wartet bis stdin schließt,
            // Stdout bleibt dann leer. So beendet er sich sofort.
            prozess.StandardInput.Close();
            // Stops waiting at the deadline or when the caller cancels, whichever comes first.
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frist.CancelAfter(zeit);
            var ausgabe = prozess.StandardOutput.ReadToEndAsync(frist.Token);
            // Drains stderr so the process cannot block on a full pipe; the text itself is
            // discarded.
            _ = prozess.StandardError.ReadToEndAsync(frist.Token);
            try { await prozess.WaitForExitAsync(frist.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // On timeout the whole process tree is killed before returning null.
                try { prozess.Kill(true); } catch { }
                return null;
            }
            var text = (await ausgabe.ConfigureAwait(false)).Trim();
            if (prozess.ExitCode != 0 || text.Length == 0) return null;
            return text.Split('\n')[0].Trim();
        }
        catch { return null; }
    }
}
