/*
 * Sets up a local server package for Claude Desktop. It reads an update feed, decides whether the
 * feed's package offer can be used, and downloads and installs the package into a folder. It then
 * checks that the installed executable starts and reports the expected version, and adds or
 * removes its start command in Claude Desktop's configuration files. PaketGrund is the single
 * validity check; PaketFehler, SollAutomatischAktualisieren, Status and InstallierenAsync all
 * build on it. The HTTP client, target folder, app-data roots and version probe can each be
 * replaced through the constructor; otherwise the defaults below are used.
 */
using System.Diagnostics;
using System.Text.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Steuerung;
using BribeRio.SharedModels.Update;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Einrichtung von BribeRio für Claude (MCP-Server): Paket laden, installieren, prüfen,
/// in Claude Desktop eintragen und wieder entfernen.
/// </summary>
public sealed class McpEinrichtung
{
    /// <summary>
    /// Case-insensitive property matching lets feed JSON keys in any casing map onto
    /// VersionDesktopModel properties.
    /// </summary>
    private static readonly JsonSerializerOptions FeedLesen = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A single lazily created client is shared by every instance that is given no client of its
    /// own. The ten-minute timeout leaves room for large package downloads.
    /// </summary>
    private static readonly Lazy<HttpClient> GemeinsamerClient = new(() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });

    private readonly HttpClient _http;
    private readonly string _appData;
    private readonly string _localAppData;
    /// <summary>
    /// Takes an executable path and a time limit and returns the reported version, or null. It can
    /// be swapped so the start check runs without launching a real process.
    /// </summary>
    private readonly Func<string, TimeSpan, string?> _versionAbfrage;

    public McpEinrichtung(
        HttpClient? http = null,
        string? ordner = null,
        string? appData = null,
        string? localAppData = null,
        Func<string, TimeSpan, string?>? versionAbfrage = null)
    {
        // Each null argument falls back to a default: the shared client, the process-based probe,
        // the standard package folder and the current account's app-data folders.
        _http = http ?? GemeinsamerClient.Value;
        _versionAbfrage = versionAbfrage ?? VersionAbfragen;
        Ordner = ordner ?? McpPaketOrte.StandardOrdner;
        _appData = appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _localAppData = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public string Ordner { get; }

    /// <summary>
    /// Der absolute Start-Befehl für die Claude-Desktop-Konfiguration.
    /// </summary>
    public string ExePfad => McpPaketOrte.Exe(Ordner);

    /// <summary>
    /// Das Angebot des Update-Dienstes; <c>null</c>, wenn das Laden scheitert.
    /// </summary>
    public static async Task<VersionDesktopModel?> FeedLadenAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            // Null feed text becomes "", which FeedLesenAus turns into null. Any exception while
            // loading also yields null, so callers only ever see null for an unreachable service.
            return FeedLesenAus(await UpdateQuelle.LadeFeedGeprueftAsync(http, ct).ConfigureAwait(false) ?? "");
        }
        catch
        {
            return null;
        }
    }

    public static VersionDesktopModel? FeedLesenAus(string json)
    {
        // Empty or whitespace text returns null without parsing; malformed JSON is also caught and
        // returns null.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<VersionDesktopModel>(json, FeedLesen);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Warum ein Feed für das Paket unbrauchbar ist; <c>Keiner</c>, wenn es in Ordnung ist
    /// (angeboten, lesbar, neu genug, erlaubte Quelle, mit Prüfsumme).
    /// </summary>
    public static McpGrund PaketGrund(VersionDesktopModel? feed)
    {
        // The checks run in a fixed order and the first failure wins. For example, a feed offering
        // "0.2.9" from a foreign address reports ZuAlt, not FremdeQuelle.
        if (feed is null)
        {
            return McpGrund.DienstNichtErreichbar;
        }

        if (string.IsNullOrWhiteSpace(feed.McpUrl) || string.IsNullOrWhiteSpace(feed.McpVersion))
        {
            return McpGrund.NichtAngeboten;
        }

        // The version must parse before it can be compared with MindestVersion below.
        if (VersionsVergleich.Lies(feed.McpVersion) is null)
        {
            return McpGrund.FassungUnlesbar;
        }

        if (VersionsVergleich.IstNeuer(McpPaketOrte.MindestVersion, feed.McpVersion))
        {
            return McpGrund.ZuAlt;
        }

        if (!UpdateQuelle.IstErlaubt(feed.McpUrl))
        {
            return McpGrund.FremdeQuelle;
        }

        if (string.IsNullOrWhiteSpace(feed.McpSha256))
        {
            return McpGrund.OhnePruefsumme;
        }

        return McpGrund.Keiner;
    }

    /// <summary>
    /// Derselbe Befund als Meldungszeile; <c>null</c> wenn es Ordnung ist.
    /// </summary>
    public static string? PaketFehler(VersionDesktopModel? feed) => PaketGrund(feed) switch
    {
        McpGrund.Keiner => null,
        McpGrund.DienstNichtErreichbar => "Der Update-Dienst ist nicht erreichbar.",
        McpGrund.NichtAngeboten => "Der Update-Dienst bietet BribeRio für Claude noch nicht an.",
        McpGrund.FassungUnlesbar => $"Die angebotene Fassung „{feed!.McpVersion}“ ist nicht lesbar.",
        McpGrund.ZuAlt => $"Die angebotene Fassung {feed!.McpVersion} ist zu alt (mindestens {McpPaketOrte.MindestVersion}).",
        McpGrund.FremdeQuelle => "Die Paketadresse liegt nicht beim BribeRio-Update-Dienst.",
        McpGrund.OhnePruefsumme => "Zum Paket fehlt die Prüfsumme (SHA-256).",
        var grund => grund.ToString(),
    };

    /// <summary>
    /// Ein installiertes Paket wird aktualisiert, wenn das Angebot brauchbar und neuer ist und die
    /// geforderte Mindest-App-Fassung erfüllt ist.
    /// </summary>
    public static bool SollAutomatischAktualisieren(
        McpPaketStand? stand,
        VersionDesktopModel? feed,
        string appVersion) =>
        stand is not null
        && PaketFehler(feed) is null
        && VersionsVergleich.IstNeuer(feed!.McpVersion, stand.Version)
        && (string.IsNullOrWhiteSpace(feed.McpMinAppVersion)
            || !VersionsVergleich.IstNeuer(feed.McpMinAppVersion, appVersion));

    public McpStatus Status(VersionDesktopModel? feed)
    {
        var stand = McpPaketStand.Lies(Ordner);
        var paketOk = PaketFehler(feed) is null;
        var warInstalliert = stand is not null;
        // Counts as registered if any configuration file's command equals this folder's
        // executable, ignoring case. Missing, unreadable or unparsable files count as not
        // registered, so one broken file does not fail the status.
        var eingetragen = ClaudeDesktopKonfiguration.Pfade(_appData, _localAppData).Any(p =>
        {
            try
            {
                return File.Exists(p) && string.Equals(
                    ClaudeDesktopKonfiguration.EingetragenerBefehl(File.ReadAllText(p)), ExePfad, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        });

        // The update flag evaluates warInstalliert and paketOk first, so the null-forgiving
        // accesses to feed and stand are only reached when both exist.
        return new McpStatus(
            Ordner,
            warInstalliert,
            stand?.Version,
            feed?.McpVersion,
            paketOk,
            warInstalliert && paketOk && VersionsVergleich.IstNeuer(feed!.McpVersion, stand!.Version),
            eingetragen,
            ClaudeDesktopKonfiguration.ClaudeGefunden(_appData, _localAppData),
            SteuerungsFreigabe.IstAktiv(Path.Combine(_localAppData, "BribeRio", "claude-steuerung.json")));
    }

    /// <summary>
    /// Paket installieren und (auf Wunsch) in Claude Desktop eintragen. Ist die Fassung schon
    /// installiert, wird nur ihr Start geprüft; sonst wird das Angebot geladen und installiert.
    /// </summary>
    public async Task<McpEinrichtungsErgebnis> InstallierenAsync(
        VersionDesktopModel feed,
        bool inClaudeEintragen,
        IProgress<(int Prozent, string Text)>? fortschritt,
        CancellationToken ct)
    {
        var stand = McpPaketStand.Lies(Ordner);
        var grund = PaketGrund(feed);
        // True when a package is installed and the offer is either unusable or not newer. Example:
        // 0.4.0 installed and 0.4.0 offered means reuse; 0.5.0 offered and usable means download;
        // service unreachable with 0.4.0 installed still means reuse, so the installed package can
        // be verified and registered offline.
        var diesGleich = stand is not null && (grund != McpGrund.Keiner || !VersionsVergleich.IstNeuer(feed.McpVersion, stand.Version));

        // Because an installed package always makes diesGleich true when the offer is unusable,
        // this exit is reached only when nothing is installed and the offer cannot be used.
        if (!diesGleich && grund != McpGrund.Keiner)
        {
            return new McpEinrichtungsErgebnis(false, PaketFehler(feed), false, null, grund);
        }

        var hinweise = new List<string>();
        var geaendert = false;
        string version;

        if (diesGleich)
        {
            // Die Fassung liegt schon im Ordner: kein neuer Download, nur der Start wird geprüft.
            version = stand!.Version;
            fortschritt?.Report((70, $"BribeRio für Claude {version} ist installiert."));
            // Leftover files from earlier versions are cleaned up before the start is checked.
            McpPaketInstallation.AlteDateienAufraeumen(Ordner);
            fortschritt?.Report((80, "Start wird geprüft …"));
            // The probe runs on the thread pool because the default probe blocks. The token only
            // stops it from being scheduled; once running, it is bounded by its 20-second limit.
            var gemeldet = await Task.Run(() => _versionAbfrage(ExePfad, TimeSpan.FromSeconds(20)), ct).ConfigureAwait(false);
            // A probe that reports a different version, or none, ends with StartetNicht and a hint
            // from StartHinweis instead of registering a package that does not run.
            if (!VersionsVergleich.IstGleich(gemeldet, version))
            {
                return new McpEinrichtungsErgebnis(
                    false,
                    $"BribeRio für Claude {version} ist installiert, startet aber nicht.",
                    false,
                    [StartHinweis(gemeldet, version)],
                    McpGrund.StartetNicht);
            }
        }
        else
        {
            // The trimmed version goes into the temp file name, is passed to the installer and is
            // what the probe result is compared against.
            version = feed.McpVersion.Trim();
            // A GUID in the name keeps concurrent or leftover downloads of the same version from
            // colliding.
            var zip = Path.Combine(Path.GetTempPath(), $"BribeRio-MCP_{version}_{Guid.NewGuid():N}.zip");
            try
            {
                fortschritt?.Report((0, $"BribeRio für Claude {version} wird geladen …"));
                // Download percent 0–100 is scaled into 0–60 of the overall progress; for example,
                // 50 % downloaded reports 30.
                var lade = new Progress<double>(p => fortschritt?.Report(((int)(p * 0.6), $"Wird geladen … {(int)p} %")));
                await UpdateQuelle.LadeAsync(_http, feed.McpUrl, zip, lade, ct).ConfigureAwait(false);

                fortschritt?.Report((65, "Wird installiert und geprüft …"));
                string? gemeldet = null;
                // The installer gets the zip, target folder, expected version, checksum and source
                // address, plus a gate callback. The callback stores the probe result in gemeldet
                // so a failure hint can name the reported version.
                var ergebnis = await Task.Run(() => McpPaketInstallation.Installiere(
                    zip,
                    Ordner,
                    version,
                    feed.McpSha256,
                    feed.McpUrl,
                    exe =>
                    {
                        // Ausgetauscht wird nur, wenn auch die frische Fassung läuft.
                        gemeldet = _versionAbfrage(exe, TimeSpan.FromSeconds(20));
                        return VersionsVergleich.IstGleich(gemeldet, version);
                    }), ct).ConfigureAwait(false);

                // StartetNicht is checked before Erfolg, so a start failure gets its own reason
                // and hint rather than the generic installation failure.
                if (ergebnis.StartetNicht)
                {
                    return new McpEinrichtungsErgebnis(false, ergebnis.Meldung, false, [StartHinweis(gemeldet, version)], McpGrund.StartetNicht);
                }

                if (!ergebnis.Erfolg)
                {
                    return new McpEinrichtungsErgebnis(false, ergebnis.Meldung, false, null, McpGrund.InstallationFehlgeschlagen);
                }

                geaendert = true;
                // The install still counts as successful; the old files are only flagged as still
                // in use.
                if (ergebnis.AlteDateienNochInBenutzung)
                {
                    hinweise.Add("Claude benutzt noch die bisherige Fassung — Claude Desktop neu starten, dann gilt die neue.");
                }
            }
            catch (OperationCanceledException)
            {
                // Catches cancellation from the download as well as from the installer task.
                return new McpEinrichtungsErgebnis(false, "Abgebrochen.", false, null, McpGrund.Abgebrochen);
            }
            catch (Exception ex)
            {
                // Any other exception, including one from the installer task, is reported as a
                // load failure carrying its message.
                return new McpEinrichtungsErgebnis(false, "Laden fehlgeschlagen: " + ex.Message, false, null, McpGrund.LadenFehlgeschlagen);
            }
            finally
            {
                // The temporary zip is deleted on every path, including the early returns above; a
                // failed deletion is ignored.
                try
                {
                    if (File.Exists(zip))
                    {
                        File.Delete(zip);
                    }
                }
                catch
                {
                    // bleibt liegen
                }
            }
        }

        if (inClaudeEintragen)
        {
            // Without Claude Desktop there is nothing to register into; the install still succeeds
            // and a hint explains the next step.
            if (!ClaudeDesktopKonfiguration.ClaudeGefunden(_appData, _localAppData))
            {
                hinweise.Add("Claude Desktop ist auf diesem Konto nicht installiert — nach der Installation hier „In Claude eintragen“ wählen.");
            }
            else
            {
                fortschritt?.Report((90, "Wird in Claude Desktop eingetragen …"));
                // Every configuration path is tried. Failures become hints that include the path
                // and do not make the overall result fail.
                foreach (var pfad in ClaudeDesktopKonfiguration.Pfade(_appData, _localAppData))
                {
                    var k = ClaudeDesktopKonfiguration.Eintragen(pfad, ExePfad);
                    if (!k.Erfolg)
                    {
                        hinweise.Add(k.Meldung + " (" + pfad + ")");
                    }
                    else if (k.Meldung != "Bereits eingetragen.")
                    {
                        geaendert = true;
                    }
                }
            }
        }

        fortschritt?.Report((100, "Fertig."));
        // Success is reported even when hints were collected, such as failed config entries or
        // files still in use.
        return new McpEinrichtungsErgebnis(true, $"BribeRio für Claude {version} ist eingerichtet.", geaendert, hinweise, McpGrund.Keiner);
    }

    /// <summary>
    /// A null reported version means no usable output at all, so the hint points to a missing
    /// runtime instead of a version mismatch.
    /// </summary>
    private static string StartHinweis(string? gemeldet, string version) => gemeldet is not null
        ? $"Der Server meldet Fassung {gemeldet} statt {version}."
        : "Der Server startet nicht. Fehlt die .NET-10-Laufzeit? (Der BribeRio-Installer richtet sie ein.)";

    /// <summary>
    /// Eintrag austragen und das Paket aus dem Ordner entfernen.
    /// </summary>
    public McpEinrichtungsErgebnis Entfernen(bool ausClaudeAustragen)
    {
        var hinweise = new List<string>();
        if (ausClaudeAustragen)
        {
            foreach (var pfad in ClaudeDesktopKonfiguration.Pfade(_appData, _localAppData))
            {
                // Only entries whose command points at this folder's executable are removed, so
                // entries pointing elsewhere stay untouched.
                if (File.Exists(pfad) && string.Equals(
                        ClaudeDesktopKonfiguration.EingetragenerBefehl(File.ReadAllText(pfad)), ExePfad, StringComparison.OrdinalIgnoreCase))
                {
                    var k = ClaudeDesktopKonfiguration.Austragen(pfad);
                    if (!k.Erfolg)
                    {
                        hinweise.Add(k.Meldung + " (" + pfad + ")");
                    }
                }
            }
        }

        // The package is removed whether or not unregistering succeeded; failed unregistrations
        // only add hints.
        var entfernt = McpPaketInstallation.Entferne(Ordner);
        if (entfernt.AlteDateienNochInBenutzung)
        {
            hinweise.Add(entfernt.Meldung);
        }

        // geaendert is always true here, even when the removal failed.
        return new McpEinrichtungsErgebnis(entfernt.Erfolg, entfernt.Erfolg ? "BribeRio für Claude wurde entfernt." : entfernt.Meldung, true, hinweise,
            entfernt.Erfolg ? McpGrund.Keiner : McpGrund.InstallationFehlgeschlagen);
    }

    /// <summary>
    /// Die Fassung, die der Server auf <c>--version</c> meldet; <c>null</c>, wenn er nicht startet.
    /// </summary>
    public static string? VersionAbfragen(string exe, TimeSpan zeit)
        => VersionAbfragenAsync(exe, zeit, CancellationToken.None).GetAwaiter().GetResult();

    public static async Task<string?> VersionAbfragenAsync(string exe, TimeSpan zeit, CancellationToken ct)
    {
        // A missing executable returns null without starting anything.
        if (!File.Exists(exe))
        {
            return null;
        }

        try
        {
            // All three streams are redirected and no window is created. The working directory is
            // the executable's own folder, so files next to it can be found.
            using var prozess = new Process
            {
                StartInfo = new ProcessStartInfo(exe, "--version")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                },
            };
            if (!prozess.Start())
            {
                return null;
            }

            // Closing standard input lets a process that reads it see end of input instead of
            // waiting for a client.
            prozess.StandardInput.Close();
            // The linked source fires on either the caller's token or the time limit, whichever
            // comes first.
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frist.CancelAfter(zeit);
            // Both output streams are read concurrently before waiting, so full pipe buffers
            // cannot stall the process; standard error is read only to drain it.
            var ausgabe = prozess.StandardOutput.ReadToEndAsync(frist.Token);
            _ = prozess.StandardError.ReadToEndAsync(frist.Token);
            try
            {
                await prozess.WaitForExitAsync(frist.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // On timeout or cancellation the whole process tree is killed and null is
                    // returned.
                    prozess.Kill(entireProcessTree: true);
                }
                catch
                {
                    // bereits beendet
                }

                return null;
            }

            // Only the first line counts. For example, output "0.4.1\r\nextra" trims and splits to
            // "0.4.1\r", which trims again to "0.4.1". A nonzero exit code or empty output gives
            // null.
            var text = (await ausgabe.ConfigureAwait(false)).Trim();
            return prozess.ExitCode == 0 && text.Length > 0 ? text.Split('\n')[0].Trim() : null;
        }
        catch
        {
            // Any failure to start or read the process, such as a file that cannot be executed,
            // also yields null.
            return null;
        }
    }
}
