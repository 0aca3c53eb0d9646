using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mcp;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

/// <summary>
/// Spielt das von BribeRio geholte Update-Paket ein.
///
/// Reihenfolge:
///   1. warten, bis der aufrufende BribeRio-Prozess (PID) beendet ist – höchstens <see cref="PidFrist"/>
///   2. Ziel prüfen: --target-dir muss der Installationsordner sein, sonst KEIN Kopieren und KEIN Start
///   3. Paket in einen eigenen Arbeitsordner kopieren und dabei SHA-256 berechnen
///   4. Prüfsumme gegen den frisch geladenen Feed (ersatzweise --sha256) prüfen; weicht sie ab:
///      KEIN Austausch
///   5. warten, bis keine weitere BribeRio-Instanz aus dem Installationsordner mehr läuft
///   6. UpdateInstallationService.InstallUpdateAsync; scheitert der Rollback, bleibt die Sicherung liegen
///      und es gibt keinen Neustart
///   7. bei Erfolg das übergebene Paket löschen und BribeRio.exe als angemeldeter Benutzer starten.
///   Läuft der Installer nicht als Sitzungsbenutzer, unterbleibt der Start und der Bediener erhält
///   einen klaren Hinweis.
/// </summary>
public sealed class AppUpdateApplyService
{
    public const string ExeName = "BribeRio.exe";

    /// <summary>Frist, bis der aufrufende BribeRio-Prozess beendet sein muss – danach geht es trotzdem weiter.</summary>
    public static readonly TimeSpan PidFrist = TimeSpan.FromSeconds(30);

    /// <summary>Standardfrist, in der alle weiteren BribeRio-Instanzen enden müssen, bevor die
    /// Einspielung beginnt.</summary>
    public static readonly TimeSpan StandardInstanzFrist = TimeSpan.FromSeconds(30);

    /// <summary>Abfrageabstand bis <see cref="StandardInstanzFrist"/>.</summary>
    public static readonly TimeSpan InstanzTakt = TimeSpan.FromSeconds(1);

    /// <summary>Frist für die frische Feed-/Manifestlesung.</summary>
    public static readonly TimeSpan FeedFrist = TimeSpan.FromSeconds(15);

    private static readonly System.Text.RegularExpressions.Regex PaketName = new(
        @"^BribeRio_[A-Za-z0-9._-]+\.zip$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly Func<IReadOnlyList<LaufendeInstanz>> _laufende;
    private readonly Func<string, bool> _neuStarten;
    private readonly Action<int, TimeSpan> _aufPidWarten;
    private readonly TimeSpan _instanzFrist;
    private readonly Func<TimeSpan, CancellationToken, Task> _warte;
    private readonly string _ziel;
    private readonly Func<CancellationToken, Task<VersionDesktopModel?>> _feedLaden;
    private readonly string? _arbeitsWurzel;
    private readonly Func<InstallerBenutzerLage> _lage;
    private readonly IReadOnlyList<string> _loeschbareOrdner;

    /// <summary>
    /// All null means every dependency takes its production default: real process list, real feed,
    /// the real install directory and the standard delete folders.
    /// </summary>
    public AppUpdateApplyService()
        : this(null, null, null, null, null, null, null, null, null, null)
    {
    }

    public AppUpdateApplyService(
        Func<IReadOnlyList<LaufendeInstanz>>? laufende,
        Func<string, bool>? neuStarten = null,
        Action<int, TimeSpan>? aufPidWarten = null,
        TimeSpan? instanzFrist = null,
        Func<TimeSpan, CancellationToken, Task>? warte = null,
        string? erwartetesZiel = null,
        Func<CancellationToken, Task<VersionDesktopModel?>>? feedLaden = null,
        string? arbeitsWurzel = null,
        Func<InstallerBenutzerLage>? lage = null,
        IReadOnlyList<string>? loeschbareOrdner = null)
    {
        _laufende = laufende ?? AppInstanzWaechter.Laufende;
        _lage = lage ?? InstallerBenutzerKontext.Ermitteln;
        // The lambda reads _lage when it is called, not here. An injected lage therefore also
        // drives the default start. _lage must be assigned before this line.
        _neuStarten = neuStarten ?? (exe => ProzessStartHelfer.StarteOhneAdminToken(exe, _lage()));
        _aufPidWarten = aufPidWarten ?? WaitForProcessExit;
        _instanzFrist = instanzFrist ?? StandardInstanzFrist;
        // May stay null. It is handed to WarteBisFreiAsync unchanged, which then uses its own
        // waiting.
        _warte = warte;
        _ziel = erwartetesZiel ?? MainViewModel.TargetDirectory;
        _feedLaden = feedLaden ?? FeedLadenStandardAsync;
        _arbeitsWurzel = arbeitsWurzel;
        _loeschbareOrdner = loeschbareOrdner ?? StandardLoeschbareOrdner();
    }

    public async Task<AppUpdateApplyErgebnis> ApplyAsync(
        AppUpdateArguments args,
        Action<int, string>? progress,
        CancellationToken ct = default)
    {
        InstallerLogService.Info($"App-Update Apply: warte auf Ende von PID {args.Pid}");
        progress?.Invoke(0, "Warte auf das Schließen von BribeRio…");
        // Waiting on the PID comes before anything else and before the try, so the default wait
        // must not throw. It swallows its own errors. After PidFrist it continues anyway; the
        // instance check in EinspielenAsync is the step that actually blocks the swap.
        _aufPidWarten(args.Pid, PidFrist);

        Einspielung ergebnis;
        try
        {
            ergebnis = await EinspielenAsync(args, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still allows a restart, so BribeRio comes back after an aborted update.
            ergebnis = new Einspielung(false,
                "Das Update wurde abgebrochen. Es wurde nichts verändert.", NeustartErlaubt: true);
        }
        catch (Exception e)
        {
            InstallerLogService.Error("App-Update Apply: unerwarteter Fehler", e);
            ergebnis = new Einspielung(false, "Unerwarteter Fehler: " + e.Message, NeustartErlaubt: true);
        }

        InstallerLogService.Info($"App-Update Apply-Ergebnis: ok={ergebnis.Ok} · {ergebnis.Meldung}");

        // Only a refused target or a failed rollback land here. No start is tried, and the Hinweis
        // from EinspielenAsync is passed through.
        if (!ergebnis.NeustartErlaubt)
            return new AppUpdateApplyErgebnis(ergebnis.Ok, ergebnis.Meldung, false, ergebnis.Hinweis);

        var exe = Path.Combine(_ziel, ExeName);
        // The session situation is checked here as well as inside the default start. An installer
        // running under another account never tries to start the exe.
        var lage = _lage();
        if (!lage.IstSitzungsbenutzer)
        {
            InstallerLogService.Info(
                $"Kein Neustart: Installer läuft als {lage.ProzessKonto}, angemeldet ist {lage.SitzungsbenutzerAnzeige}.");
            return new AppUpdateApplyErgebnis(ergebnis.Ok, ergebnis.Meldung, false, SelbstStartenHinweis(lage));
        }

        if (_neuStarten(exe))
            return new AppUpdateApplyErgebnis(ergebnis.Ok, ergebnis.Meldung, true);

        // Die Einspielung stand – nur der Start nicht. Ergebnis und Meldung bleiben unberührt.
        return new AppUpdateApplyErgebnis(
            ergebnis.Ok, ergebnis.Meldung, false, "BribeRio ließ sich nicht neu starten. Bitte BribeRio selbst starten.");
    }

    public static string SelbstStartenHinweis(InstallerBenutzerLage lage)
        => $"Der Installer läuft als {lage.ProzessKonto}, nicht als {lage.SitzungsbenutzerAnzeige}. "
         + "Bitte BribeRio selbst starten.";

    // ── Prüfsumme ──

    /// <summary>
    /// null = Paket vorhanden UND Prüfsumme stimmt. Alles andere ist ein eigener, deutscher Fehler,
    /// den BribeRio 1:1 anzeigen kann. Ohne jede erwartete Prüfsumme wird das Paket ungeprüft
    /// durchgelassen, aber mit einer Warnung protokolliert.
    /// </summary>
    public static string? PaketFehler(string zipPfad, string? erwarteteSha256)
    {
        if (string.IsNullOrWhiteSpace(zipPfad) || !File.Exists(zipPfad))
            return "Das Update-Paket fehlt (" + zipPfad + "). Es wurde nichts verändert.";
        if (string.IsNullOrWhiteSpace(erwarteteSha256))
        {
            InstallerLogService.Warn("App-Update Apply: keine Prüfsumme bekannt (Feed ohne sha256, ältere BribeRio-Fassung) – Paket ungeprüft.");
            return null;
        }

        try
        {
            // Reading or hashing errors become an error text. This overload never throws to the
            // caller.
            return UpdateQuelle.Sha256Passt(zipPfad, erwarteteSha256)
                ? null
                : "Das Update-Paket ist beschädigt oder unvollständig (Prüfsumme SHA-256 stimmt nicht). "
                  + "Es wurde nichts verändert.";
        }
        catch (Exception e)
        {
            return "Das Update-Paket ließ sich nicht prüfen: " + e.Message + ". Es wurde nichts verändert.";
        }
    }

    /// <summary>
    /// Wie <see cref="PaketFehler(string, string?)"/>, vergleicht aber die beim Kopieren bereits
    /// berechnete Prüfsumme. Fehlt diese, wird die Datei selbst geprüft.
    /// </summary>
    public static string? PaketFehler(string zipPfad, string? erwarteteSha256, string? bekannteSha256)
    {
        // Without a hash computed during copying, the file itself is hashed.
        if (string.IsNullOrWhiteSpace(bekannteSha256))
            return PaketFehler(zipPfad, erwarteteSha256);
        if (string.IsNullOrWhiteSpace(zipPfad) || !File.Exists(zipPfad))
            return "Das Update-Paket fehlt (" + zipPfad + "). Es wurde nichts verändert.";
        if (string.IsNullOrWhiteSpace(erwarteteSha256))
        {
            InstallerLogService.Warn("App-Update Apply: keine Prüfsumme bekannt (Feed ohne sha256, ältere BribeRio-Fassung) – Paket ungeprüft.");
            return null;
        }

        // Both sides are trimmed and compared case-insensitively. The copy hash is lowercase hex,
        // while the feed may send uppercase, e.g. "AB12…" matches "ab12…".
        return string.Equals(bekannteSha256.Trim(), erwarteteSha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : "Das Update-Paket ist beschädigt oder unvollständig (Prüfsumme SHA-256 stimmt nicht). "
              + "Es wurde nichts verändert.";
    }

    /// <summary>
    /// Herkunft der erwarteten Prüfsumme: der frisch geholte Feed schlägt das Argument, das BribeRio
    /// übergeben hat; ohne beides gibt es keine.
    /// </summary>
    public static (string? Wert, PruefsummenQuelle Quelle) ErwartetePruefsumme(VersionDesktopModel? feed, string? argument)
    {
        // The feed wins even if the argument is set. Example: feed " ABC " and argument "def" give
        // ("ABC", Feed).
        if (!string.IsNullOrWhiteSpace(feed?.Sha256))
            return (feed!.Sha256!.Trim(), PruefsummenQuelle.Feed);
        if (!string.IsNullOrWhiteSpace(argument))
            return (argument.Trim(), PruefsummenQuelle.Argument);
        return (null, PruefsummenQuelle.Keine);
    }

    /// <summary>Ist <paramref name="ziel"/> exakt der festgelegte Installationsordner?</summary>
    public static bool IstZiel(string? ziel, string installationsOrdner)
    {
        if (string.IsNullOrWhiteSpace(ziel) || string.IsNullOrWhiteSpace(installationsOrdner))
            return false;
        // Normal can throw on an invalid path, and that counts as "not the target". A trailing
        // separator does not matter: "C:\X\" equals "c:\x".
        try { return string.Equals(ArbeitsOrdner.Normal(ziel), ArbeitsOrdner.Normal(installationsOrdner), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // ── Paket-Aufräumen ──

    /// <summary>
    /// Darf <paramref name="zipPfad"/> nach der Einspielung gelöscht werden? Nur wenn der Dateiname dem
    /// Muster BribeRio_&lt;…&gt;.zip folgt, die Datei unmittelbar in einem der erlaubten Ordner liegt
    /// und weder sie noch einer ihrer Elternordner eine Verknüpfung ist. Schlägt irgendetwas fehl,
    /// wird nichts gelöscht – das Paket bleibt liegen.
    /// </summary>
    public static bool DarfPaketLoeschen(string? zipPfad, IEnumerable<string> erlaubteOrdner,
        Func<string, bool>? istVerknuepfung = null)
    {
        if (string.IsNullOrWhiteSpace(zipPfad))
            return false;

        try
        {
            // GetFullPath resolves relative parts and ".." first. Name and parent are judged on
            // the real path, so "Updates\..\Other\BribeRio_1.zip" has parent "Other".
            var voll = Path.GetFullPath(zipPfad.Trim());

            // Fremde .zip-Dateien dürfen nie fallen, auch wenn sie in einem erlaubten Ordner liegen.
            if (!PaketName.IsMatch(Path.GetFileName(voll)))
                return false;

            var elternOrdner = Path.GetDirectoryName(voll);
            if (string.IsNullOrEmpty(elternOrdner))
                return false;
            var parent = ArbeitsOrdner.Normal(elternOrdner);

            // Das Elternverzeichnis selbst muss ein erlaubter Ordner sein, nicht nur irgendwo darunter liegen.
            if (!erlaubteOrdner.Any(o => !string.IsNullOrWhiteSpace(o) && string.Equals(ArbeitsOrdner.Normal(o), parent, StringComparison.OrdinalIgnoreCase)))
                return false;

            // Weder Ordner noch Datei dürfen über eine Verknüpfung erreicht werden.
            istVerknuepfung ??= IstVerknuepfung;
            // Checks the file and every ancestor up to the drive root. GetDirectoryName returns
            // null at the root, which ends the loop.
            for (var aktuell = voll; !string.IsNullOrEmpty(aktuell); aktuell = Path.GetDirectoryName(aktuell))
                if (istVerknuepfung(aktuell))
                    return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IstVerknuepfung(string pfad)
    {
        // Other errors, such as a denied access, propagate into DarfPaketLoeschen's catch and
        // therefore block the deletion.
        try { return (File.GetAttributes(pfad) & FileAttributes.ReparsePoint) != 0; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Die Update-Ablagen, aus denen ein übergebenes Paket gelöscht werden darf: der Windows-Temp-Ordner
    /// und %LOCALAPPDATA%\BribeRio\Updates.
    /// </summary>
    private static IReadOnlyList<string> StandardLoeschbareOrdner()
        => new[]
        {
            Path.GetTempPath(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BribeRio", "Updates")
        };

    // ── Einspielung ──

    /// <summary>
    /// Was <see cref="AppUpdateApplyErgebnis"/> zusätzlich braucht: neben Ok/Meldung ob der Start versucht
    /// werden darf. Ein verweigertes Ziel oder ein gescheiterter Rollback erlauben ihn nicht.
    /// </summary>
    private sealed record Einspielung(
        bool Ok,
        string Meldung,
        bool NeustartErlaubt,
        string? Hinweis = null);

    private async Task<Einspielung> EinspielenAsync(
        AppUpdateArguments args,
        Action<int, string>? progress,
        CancellationToken ct)
    {
        // A refused target returns before any work folder exists. It forbids the restart, because
        // the exe in _ziel may not be the one the caller meant.
        if (!IstZiel(args.TargetDir, _ziel))
        {
            var abgelehnt = $"Das Update-Ziel „{args.TargetDir}“ ist nicht der Installationsordner „{_ziel}“. Es wurde nichts verändert.";
            InstallerLogService.Error("App-Update Apply: " + abgelehnt);
            return new Einspielung(false, abgelehnt, false, "BribeRio wurde nicht neu gestartet. Bitte BribeRio selbst starten.");
        }
        var exePfad = Path.Combine(_ziel, ExeName);

        // The --relaunch argument is only compared and logged. The start path is always
        // _ziel\BribeRio.exe, so a passed path can never choose what gets started.
        if (!InstallerAblage.GleicherPfad(args.RelaunchPath, exePfad))
            InstallerLogService.Warn($"App-Update Apply: --relaunch „{args.RelaunchPath}“ übergangen, gestartet wird {exePfad}.");

        string arbeit;
        // If this fails, nothing has been created yet, so no cleanup is needed. The finally below
        // covers only an existing work folder.
        try { arbeit = ArbeitsOrdner.Neu(_arbeitsWurzel); }
        catch (Exception e)
        {
            InstallerLogService.Error("App-Update Apply: Arbeitsordner nicht anlegbar", e);
            return new Einspielung(false,
                "Der geschützte Arbeitsordner ließ sich nicht anlegen (" + e.Message + "). Es wurde nichts verändert.",
                NeustartErlaubt: true);
        }

        // Bleibt nach einem gescheiterten Rollback die Sicherung, bleibt auch der Arbeitsordner liegen.
        var sicherungBehalten = false;
        try
        {
            progress?.Invoke(1, "Update-Paket wird übernommen…");

            // Paket in den privaten Arbeitsordner kopieren und dabei die Prüfsumme berechnen.
            var kopie = Path.Combine(arbeit, "BribeRio_Paket.zip");
            // The hash is taken from the bytes written into the private copy, and that copy is
            // what gets installed. A later change to the file at args.ZipPath cannot slip past the
            // check.
            var (kopierFehler, kopieSha) = await PaketKopierenAsync(args.ZipPath, kopie, ct).ConfigureAwait(false);
            if (kopierFehler is not null)
            {
                InstallerLogService.Error("App-Update Apply: " + kopierFehler);
                return new Einspielung(false, kopierFehler, NeustartErlaubt: true);
            }

            progress?.Invoke(2, "Update-Paket wird geprüft…");
            // A null feed (unreachable or timed out) is allowed. ErwartetePruefsumme then falls
            // back to --sha256, or to no checksum at all.
            var feed = await _feedLaden(ct).ConfigureAwait(false);
            var (uebergeben, quelle) = ErwartetePruefsumme(feed, args.Sha256);

            InstallerLogService.Info($"App-Update Apply: Prüfsumme aus {quelle + (feed is null ? " (Feed nicht erreichbar)" : "")}");
            // Warns only when both values exist and differ. The feed value is used regardless.
            if (quelle == PruefsummenQuelle.Feed
                && !string.IsNullOrWhiteSpace(args.Sha256)
                && !string.Equals(args.Sha256.Trim(), uebergeben, StringComparison.OrdinalIgnoreCase))
            {
                InstallerLogService.Warn("App-Update Apply: --sha256 weicht vom Feed ab – der Feed gilt.");
            }

            var pruefFehler = PaketFehler(kopie, uebergeben, kopieSha);
            if (pruefFehler is not null)
            {
                InstallerLogService.Error("App-Update Apply: " + pruefFehler);
                return new Einspielung(false, pruefFehler, NeustartErlaubt: true);
            }

            // Erst vor dem Austausch: es darf keine weitere BribeRio-Instanz mehr laufen.
            progress?.Invoke(5, "Prüfe, ob BribeRio noch läuft…");
            // Written by the polling lambda, so after the wait it holds the count from the last
            // poll, not the highest count seen.
            int zuletzt = 0;
            var frei = await AppInstanzWaechter.WarteBisFreiAsync(
                () =>
                {
                    var offene = AppInstanzWaechter.Blockierende(_laufende(), _ziel);
                    zuletzt = offene.Count; // für Protokoll und Meldung
                    return offene;
                },
                _instanzFrist,
                InstanzTakt,
                anzahl => progress?.Invoke(5, $"BribeRio läuft noch ({anzahl}×) – warte, bis alle Fenster geschlossen sind…"),
                ct,
                _warte).ConfigureAwait(false);

            if (!frei)
            {
                var offen = $"BribeRio läuft noch ({zuletzt}× aus {_ziel}) – etwa in einem zweiten Fenster "
                          + "oder in einer anderen Windows-Sitzung. Es wurde nichts verändert. "
                          + "Bitte alle BribeRio-Fenster schließen und das Update erneut starten.";
                InstallerLogService.Error("App-Update Apply: " + offen);
                return new Einspielung(false, offen, NeustartErlaubt: true);
            }

            // Backups go into arbeit. That is why the finally must not delete the work folder once
            // a rollback has failed.
            var svc = new UpdateInstallationService(_ziel, ExeName, arbeit)
            {
                // Die Kopie liegt im Arbeitsordner und wird mit ihm entfernt.
                ZipNachErfolgLoeschen = false,
                OnProgress = (phase, msg, pct) => progress?.Invoke(pct, msg),
            };

            // If this throws, the finally still removes the work folder. ApplyAsync turns the
            // exception into a failure that allows a restart.
            var (ok, meldung) = await svc.InstallUpdateAsync(kopie, ct).ConfigureAwait(false);

            // Rollback gescheitert: die Sicherung enthält die einzige vollständige frühere Fassung und
            // bleibt der Wiederherstellung wegen liegen.
            if (svc.RollbackGescheitert)
            {
                sicherungBehalten = true;
                InstallerLogService.Error("App-Update Apply: Rollback gescheitert, Sicherung bleibt: " + svc.BehalteneSicherung);
                return new Einspielung(false, meldung, NeustartErlaubt: false);
            }

            // The passed package is deleted only after success. After any failure it stays in
            // place for another attempt.
            if (ok)
                UebergebenesPaketLoeschen(args.ZipPath);

            return new Einspielung(ok, meldung, NeustartErlaubt: true);
        }
        finally
        {
            // Paket-Kopie und Arbeitsordner sind danach überflüssig – auch wenn die Einspielung
            // gescheitert ist. Nur eine nach gescheitertem Rollback behaltene Sicherung bleibt.
            if (!sicherungBehalten)
                ArbeitsOrdner.Entfernen(arbeit);
        }
    }

    /// <summary>
    /// Kopiert das übergebene Paket in den Arbeitsordner und berechnet dabei die SHA-256 der Bytes,
    /// die dort tatsächlich landen. Das Ziel wird neu angelegt, nie überschrieben.
    /// </summary>
    private static async Task<(string? Fehler, string? Sha256)> PaketKopierenAsync(
        string quelle, string ziel, CancellationToken ct)
    {
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var lesen = new FileStream(quelle, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            // CreateNew fails if the file already exists. That failure lands in the general catch
            // as "lässt sich nicht öffnen" and is never an overwrite.
            await using var schreiben = new FileStream(ziel, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var puffer = new byte[81920];
            // A read of 0 bytes ends the loop at end of file. Only the n bytes actually read are
            // written and hashed.
            while (await lesen.ReadAsync(puffer, ct).ConfigureAwait(false) is > 0 and var n)
            {
                await schreiben.WriteAsync(puffer.AsMemory(0, n), ct).ConfigureAwait(false);
                hash.AppendData(puffer, 0, n);
            }

            await schreiben.FlushAsync(ct).ConfigureAwait(false);
            // 32 hash bytes give 64 lowercase hex characters, the form PaketFehler compares
            // against.
            return (null, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
        }
        catch (FileNotFoundException)
        {
            return ("Das Update-Paket fehlt (" + quelle + "). Es wurde nichts verändert.", null);
        }
        catch (DirectoryNotFoundException)
        {
            return ("Das Update-Paket fehlt (" + quelle + "). Es wurde nichts verändert.", null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            return ("Das Update-Paket lässt sich nicht öffnen: " + e.Message + ". Es wurde nichts verändert.", null);
        }
    }

    /// <summary>
    /// Löscht das Paket, das BribeRio per --zip übergeben hat – aber nur, wenn
    /// <see cref="DarfPaketLoeschen"/> es für eine bekannte Update-Ablage erlaubt.
    /// </summary>
    private void UebergebenesPaketLoeschen(string zipPfad)
    {
        if (!DarfPaketLoeschen(zipPfad, _loeschbareOrdner))
        {
            InstallerLogService.Info("Update-Paket bleibt liegen (nicht in einer bekannten Update-Ablage): " + zipPfad);
            return;
        }

        try
        {
            File.Delete(zipPfad);
        }
        catch (Exception e)
        {
            InstallerLogService.Warn("Update-Paket nicht gelöscht (" + zipPfad + "): " + e.Message);
        }
    }

    /// <summary>Lädt den Feed frisch, mit gedeckelter Frist.</summary>
    private static async Task<VersionDesktopModel?> FeedLadenStandardAsync(CancellationToken ct)
    {
        // Ends at caller cancellation or after FeedFrist (15 s), whichever comes first.
        using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
        frist.CancelAfter(FeedFrist);
        return await BribeRio.SharedModels.Mcp.McpEinrichtung.FeedLadenAsync(MainViewModel.SharedHttp, frist.Token).ConfigureAwait(false);
    }

    /// <summary>Wartet höchstens <paramref name="timeout"/> auf das Ende des Prozesses mit der PID;
    /// ist er schon weg oder die Frist abgelaufen, geht es weiter.</summary>
    private static void WaitForProcessExit(int pid, TimeSpan timeout)
    {
        try
        {
            // For a PID that no longer exists this throws ArgumentException, which is caught below
            // as "already gone".
            using var p = Process.GetProcessById(pid);
            // 30 s gives 30000 ms. The return value is ignored, so a process still running after
            // the deadline does not stop the update.
            p.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch (ArgumentException)
        {
            // PID nicht mehr vorhanden.
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn("WaitForProcessExit: " + ex.Message);
        }
    }
}
