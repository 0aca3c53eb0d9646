/*
 * Installs, updates, starts and removes one program kept in a fixed folder, using a zip package
 * described by a checked feed. EinspielenAsync downloads the package into a fresh work folder,
 * checks its size, its SHA-256 and that the executable sits at the archive root, then Tauschen
 * extracts it beside the program folder, moves the current folder aside, moves the new one into
 * place and moves the old one back if that fails. Tauschen and Abbauen run under a shared file
 * lock and check again inside it whether the program is running. Each action returns a
 * GuardAusgang made of a success flag, a code from Codes and optional detail text. Process,
 * shortcut, context-menu and start access, as well as downloading, the work folder and version
 * reading, come in through the constructor, so each can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.Installer.Localization;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

/// <summary>
/// Die BribeRio Guard als eigene Komponente des Installers.
///
/// <para>
/// Sie liest den Bestand, spielt das freigegebene Paket ein (Laden, Prüfen, Tauschen des
/// Programmordners), legt Startmenü-Verknüpfung und Explorer-Kontextmenü an, startet das
/// Programm und baut es wieder ab. Einspielen und Abbauen laufen unter derselben Sperre
/// wie das Ersetzen anderer Programmdateien.
/// </para>
/// </summary>
public sealed class GuardKomponente
{
    /// <summary>
    /// The file name required at the archive root and again after extraction, and the file that
    /// ProgrammPfad points to.
    /// </summary>
    public const string Programm = "BribeRioGuard.exe";
    /// <summary>
    /// Also names the downloaded archive, which becomes "BribeRioGuard.zip" inside the work folder.
    /// </summary>
    public const string ProzessName = "BribeRioGuard";

    /// <summary>
    /// Name des Programmordners. Beim Tauschen entstehen daneben kurzlebige Ordner mit den
    /// Zusätzen <c>.neu-</c> und <c>.alt-</c>; liegen gebliebene räumt <see cref="ResteAufraeumen"/> ab.
    /// </summary>
    public const string OrdnerName = "BribeRio Guard";
    public const string VerknuepfungName = OrdnerName + ".lnk";

    /// <summary>
    /// Appended straight to Ordner together with an eight-character id, so the temporary folders
    /// are siblings of the program folder.
    /// </summary>
    const string NeuZusatz = ".neu-";
    const string AltZusatz = ".alt-";

    /// <summary>
    /// Gives access to running processes, the shortcut, the Explorer context menu and program
    /// start, so these can be replaced in tests.
    /// </summary>
    readonly IGuardSystem _system;
    /// <summary>
    /// Takes the URL, the target file path, an optional progress sink and the cancellation token.
    /// </summary>
    readonly Func<string, string, IProgress<double>?, CancellationToken, Task> _laden;
    /// <summary>
    /// Called once per EinspielenAsync; the folder it returns is deleted again in that call's
    /// finally block.
    /// </summary>
    readonly Func<string> _arbeitsOrdner;
    readonly Func<string, string> _fassungLesen;
    readonly Func<string> _menueText;
    /// <summary>
    /// Lock file path shared with other file-replacing code; _sperreWarten is how long Versuche may
    /// wait for it, 30 s by default.
    /// </summary>
    readonly string _sperre;
    readonly TimeSpan _sperreWarten;
    /// <summary>
    /// Pause between delete attempts; with the 500 ms default, LoeschenVersuchen waits at most 4 ×
    /// 500 ms = 2 s before giving up.
    /// </summary>
    readonly TimeSpan _loeschPause;

    public GuardKomponente(
        string? ordner = null,
        string? verknuepfung = null,
        IGuardSystem? system = null,
        Func<string, string, IProgress<double>?, CancellationToken, Task>? laden = null,
        Func<string>? arbeitsOrdner = null,
        Func<string, string>? fassungLesen = null,
        Func<string>? menueText = null,
        string? sperre = null,
        TimeSpan? sperreWarten = null,
        TimeSpan? loeschPause = null)
    {
        // Each default applies only when its argument is null; ProgrammPfad, Eltern and the
        // .neu-/.alt- siblings are all derived from this normalised value.
        Ordner = ArbeitsOrdner.Normal(ordner ?? StandardOrdner);
        Verknuepfung = verknuepfung ?? StandardVerknuepfung;
        _system = system ?? new WindowsGuardSystem();
        _laden = laden ?? ((url, ziel, fortschritt, ct) => UpdateQuelle.LadeAsync(MainViewModel.SharedHttp, url, ziel, fortschritt, ct));
        _arbeitsOrdner = arbeitsOrdner ?? (() => ArbeitsOrdner.Neu(null));
        _fassungLesen = fassungLesen ?? FassungAusDatei;
        // The menu text is fetched when the entry is written, not here, so it follows the language
        // active at install time.
        _menueText = menueText ?? (() => InstallerSprache.Instanz.T("Verwaltung.Guard.Kontextmenue"));
        _sperre = sperre ?? ErsetzenSperre.StandardPfad;
        _sperreWarten = sperreWarten ?? TimeSpan.FromSeconds(30);
        _loeschPause = loeschPause ?? TimeSpan.FromMilliseconds(500);
    }

    public static string StandardOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), OrdnerName);

    public static string StandardVerknuepfung =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", VerknuepfungName);

    public string Ordner { get; }
    public string Verknuepfung { get; }
    public string ProgrammPfad => Path.Combine(Ordner, Programm);
    /// <summary>
    /// Throws when Ordner has no parent, for example a drive root; Tauschen and ResteAufraeumen
    /// both depend on it.
    /// </summary>
    string Eltern => Path.GetDirectoryName(Ordner) ?? throw new InvalidOperationException("Programmordner ohne Elternordner.");

    /// <summary>Bestand und Angebot – die Zeile der Registerkarte.</summary>
    public GuardStand Lesen(GuardFeedErgebnis feed)
    {
        // Only the executable decides whether the program counts as installed; a folder without it
        // counts as leftovers.
        var installiert = File.Exists(ProgrammPfad);
        string? fassung = null;
        if (installiert)
        {
            // The reader may return null for an unreadable version; only IO and access errors are
            // caught here, anything else propagates.
            try { fassung = _fassungLesen(ProgrammPfad); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Fremd gesperrt – der Bestand gilt trotzdem als da, nur ohne lesbare Fassung.
            }
        }
        // Reste: kein Programm, aber Ordner, Verknüpfung oder Kontextmenü sind noch da.
        var reste = !installiert && (Directory.Exists(Ordner) || File.Exists(Verknuepfung) || KontextmenueDa());
        // Running state is queried only when installed, and a null feed is replaced by
        // NichtGeprueft so GuardStand always holds a result.
        return new GuardStand(installiert, fassung, installiert && Laeuft(), reste, feed ?? GuardFeedErgebnis.NichtGeprueft);
    }

    /// <summary>Läuft eine Guard aus dem Programmordner?</summary>
    public bool Laeuft()
    {
        try
        {
            // Counts the running processes that AppInstanzWaechter.Blockierende ties to Ordner;
            // any such process means the program is running.
            return AppInstanzWaechter.Blockierende(_system.Laufende(), Ordner).Count > 0;
        }
        catch (Exception ex)
        {
            // Prozesse nicht lesbar (Rechte) – dann gilt die Guard als nicht laufend.
            InstallerLogService.Warn($"[Guard] Prozessliste nicht lesbar: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A failed query counts as no menu entry, so Lesen may then report no leftovers even though an
    /// entry exists.
    /// </summary>
    bool KontextmenueDa()
    {
        try { return _system.KontextmenueDa(); }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"[Guard] Kontextmenü nicht lesbar: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Lädt das freigegebene Paket, prüft es und tauscht den Ordner. Liegt das Programm bereits
    /// vor, gilt der Vorgang als Update.
    /// </summary>
    public async Task<GuardAusgang> EinspielenAsync(GuardFeed feed, IProgress<GuardFortschritt> fortschritt, CancellationToken ct)
    {
        // Captured before anything changes; it later decides between the codes Aktualisiert and
        // Installiert.
        var update = File.Exists(ProgrammPfad);
        var ordner = _arbeitsOrdner();
        var zip = Path.Combine(ordner, ProzessName + ".zip");
        try
        {
            // Each download value becomes a GuardFortschritt in the Laden phase; any failure,
            // cancellation included, ends as LadenFehlgeschlagen with the exception message.
            await _laden(feed.Url, zip, new SofortFortschritt(p => fortschritt.Report(new GuardFortschritt(GuardPhase.Laden, p))), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"[Guard] Paket nicht geladen: {ex.Message}");
            return new GuardAusgang(false, GuardKomponente.Codes.LadenFehlgeschlagen, ex.Message);
        }

        try
        {
            // The check phase reports 1 and the install phase 0, as fixed markers rather than
            // measured progress.
            fortschritt.Report(new GuardFortschritt(GuardPhase.Pruefen, 1));
            // Hashing and archive reading run on a worker thread; the token only stops the task
            // from starting, not a check that is already running.
            var geprueft = await Task.Run(() => PaketPruefen(zip, feed), ct).ConfigureAwait(false);
            if (geprueft is not null) return geprueft;

            fortschritt.Report(new GuardFortschritt(GuardPhase.Installieren, 0));
            return await Task.Run(() => Tauschen(zip, feed, update), ct).ConfigureAwait(false);
        }
        finally
        {
            // Removes the work folder with the zip whether the check refused the package, the swap
            // failed or the swap succeeded.
            LoeschenVersuchen(ordner);
        }
    }

    /// <summary>Prüft Größe, Prüfsumme und Inhalt des geladenen Pakets.</summary>
    static GuardAusgang? PaketPruefen(string zip, GuardFeed feed)
    {
        if (!File.Exists(zip)) return new GuardAusgang(false, GuardKomponente.Codes.LadenFehlgeschlagen, null);
        var groesse = new FileInfo(zip).Length;
        // Size is compared before hashing, so a file of the wrong length skips the SHA-256 pass;
        // both mismatches report PruefsummeFalsch.
        if (groesse != feed.Groesse)
        {
            InstallerLogService.Warn($"[Guard] Paket hat {groesse} statt {feed.Groesse} Bytes – nichts installiert.");
            return new GuardAusgang(false, GuardKomponente.Codes.PruefsummeFalsch, $"{groesse} statt {feed.Groesse} Bytes");
        }

        if (!UpdateQuelle.Sha256Passt(zip, feed.Sha256))
        {
            InstallerLogService.Warn("[Guard] Prüfsumme des Pakets passt nicht – nichts installiert.");
            return new GuardAusgang(false, GuardKomponente.Codes.PruefsummeFalsch, $"SHA-256 ≠ {feed.Sha256}");
        }

        // A null result means the package passed every check and Tauschen may use it.
        if (!PaketVollstaendig(zip, out var grund)) return new GuardAusgang(false, GuardKomponente.Codes.PaketUngueltig, grund);
        return null;
    }

    /// <summary>Das Programm muss in der Wurzel des Pakets liegen.</summary>
    internal static bool PaketVollstaendig(string zip, out string? grund)
    {
        try
        {
            using var archiv = ZipFile.OpenRead(zip);
            // Backslashes are normalised and only the exact root entry counts, case-insensitively;
            // "bin/BribeRioGuard.exe" does not satisfy the check.
            var namen = archiv.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            // The exact root name is compared ignoring case, so "briberioguard.exe" passes while a
            // nested entry does not.
            if (!namen.Contains(GuardKomponente.Programm, StringComparer.OrdinalIgnoreCase))
            { grund = "BribeRioGuard.exe fehlt in der Wurzel des Pakets."; return false; }
            grund = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable archive becomes a refusal carrying the exception message
            // instead of an exception.
            grund = ex.Message;
            return false;
        }
    }

    GuardAusgang Tauschen(string zip, GuardFeed feed, bool update)
    {
        // Versuche returns null when the lock is not obtained within _sperreWarten; the using
        // keeps it held until the method returns, shortcut and menu steps included.
        using var sperre = ErsetzenSperre.Versuche(_sperre, _sperreWarten);
        if (sperre is null) return new GuardAusgang(false, GuardKomponente.Codes.Gesperrt, null);
        // Im Schutz der Sperre erneut prüfen, ob die Guard inzwischen gestartet wurde.
        if (File.Exists(ProgrammPfad) && Laeuft()) return new GuardAusgang(false, GuardKomponente.Codes.Laeuft, null);
        // Clears .neu- and .alt- folders left by interrupted runs before this run creates its own.
        ResteAufraeumen();

        // Eight hex characters of a new GUID, e.g. "BribeRio Guard.neu-3f9a1c2b", so this run's
        // folders do not clash with leftovers of earlier runs.
        var kennung = Guid.NewGuid().ToString("N")[..8];
        // Both temporary folders share the program folder's parent, so each Directory.Move below
        // is a rename within one volume.
        var neuOrdner = Ordner + NeuZusatz + kennung;
        var altOrdner = Ordner + AltZusatz + kennung;
        try
        {
            // The parent can be missing on a first install into a new location.
            Directory.CreateDirectory(Eltern);
            ZipFile.ExtractToDirectory(zip, neuOrdner);
            // Checked again after extraction, on the files as they actually landed on disk.
            if (!File.Exists(Path.Combine(neuOrdner, GuardKomponente.Programm)))
            {
                LoeschenVersuchen(neuOrdner);
                return new GuardAusgang(false, GuardKomponente.Codes.PaketUngueltig, $"{GuardKomponente.Programm} fehlt nach dem Entpacken.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            InstallerLogService.Error("[Guard] Paket nicht entpackt", ex);
            LoeschenVersuchen(neuOrdner);
            // Extraction errors, a full disk or a corrupt archive among them, are all reported as
            // OrdnerBelegt.
            return new GuardAusgang(false, GuardKomponente.Codes.OrdnerBelegt, ex.Message);
        }

        // Without an existing folder there is nothing to move aside, and the rollback below has
        // nothing to restore.
        var war = Directory.Exists(Ordner);
        try
        {
            if (war) Directory.Move(Ordner, altOrdner);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ein Explorer, eine Sicherung, ein Virenscanner auf dem Programmordner – der
            // bestehende Ordner bleibt dabei unverändert.
            InstallerLogService.Error("[Guard] Programmordner nicht beiseitegelegt", ex);
            LoeschenVersuchen(neuOrdner);
            return new GuardAusgang(false, GuardKomponente.Codes.OrdnerBelegt, ex.Message);
        }

        try
        {
            // If this move fails, the program folder is empty while the old files sit under
            // altOrdner, so the catch tries to move them back.
            Directory.Move(neuOrdner, Ordner);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallerLogService.Error("[Guard] Neue Fassung nicht an ihren Platz gelegt – alte zurück", ex);
            // If the move back also fails, the old version stays under altOrdner; a later
            // ResteAufraeumen deletes any .alt- folder, this one included.
            try { if (war) Directory.Move(altOrdner, Ordner); }
            catch (Exception rueck) when (rueck is IOException or UnauthorizedAccessException)
            { InstallerLogService.Error($"[Guard] Alte Fassung liegt unter {altOrdner}", rueck); }
            LoeschenVersuchen(neuOrdner);
            return new GuardAusgang(false, GuardKomponente.Codes.OrdnerBelegt, ex.Message);
        }

        // Problems from here on do not undo the installed files; they only add to the detail text
        // of a successful result.
        var teile = new List<string>();
        if (war && !LoeschenVersuchen(altOrdner)) teile.Add($"Die vorige Fassung liegt noch unter {altOrdner}");

        try { _system.VerknuepfungAnlegen(Verknuepfung, ProgrammPfad); }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"[Guard] Startmenü-Verknüpfung nicht angelegt: {ex.Message}");
            teile.Add($"Startmenü: {ex.Message}");
        }
        try { _system.KontextmenueEintragen(ProgrammPfad, _menueText()); }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"[Guard] Kontextmenü nicht eingetragen: {ex.Message}");
            teile.Add($"Kontextmenü: {ex.Message}");
        }

        InstallerLogService.Info($"[Guard] Fassung {feed.Fassung} nach {Ordner} gelegt ({(update ? "Update" : "neu")}).");
        // For example, a failed shortcut gives success with code Aktualisiert or Installiert and
        // the detail "Startmenü: …"; without problems the detail is null.
        return new GuardAusgang(true, update ? GuardKomponente.Codes.Aktualisiert : GuardKomponente.Codes.Installiert,
            teile.Count == 0 ? null : string.Join(Environment.NewLine, teile));
    }

    /// <summary>
    /// Does not check whether the program is already running; when the start fails, the detail
    /// names the process account unless the installer runs as the session user.
    /// </summary>
    public GuardAusgang Starten(InstallerBenutzerLage lage)
    {
        if (!File.Exists(ProgrammPfad)) return new GuardAusgang(false, GuardKomponente.Codes.ProgrammFehlt, null);
        if (!_system.Starte(ProgrammPfad, lage)) return new GuardAusgang(false, GuardKomponente.Codes.NichtGestartet, lage.IstSitzungsbenutzer ? null : lage.ProzessKonto);
        return new GuardAusgang(true, GuardKomponente.Codes.Gestartet, null);
    }

    /// <summary>Entfernt Kontextmenü, Startmenü-Verknüpfung und Programmordner – nur, solange die Guard nicht läuft, und im Schutz der Sperre.</summary>
    public GuardAusgang Abbauen()
    {
        // The first check avoids waiting up to the full lock timeout for a program that is already
        // running; the second, under the lock, catches a start during that wait.
        if (Laeuft()) return new GuardAusgang(false, GuardKomponente.Codes.Laeuft, null);
        using var sperre = ErsetzenSperre.Versuche(_sperre, _sperreWarten);
        if (sperre is null) return new GuardAusgang(false, GuardKomponente.Codes.Gesperrt, null);
        if (Laeuft()) return new GuardAusgang(false, GuardKomponente.Codes.Laeuft, null);

        var uebrig = new List<string>();
        // Each removal step runs even if an earlier one failed; failures are collected in uebrig.
        try { _system.KontextmenueAustragen(); }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"[Guard] Kontextmenü nicht ausgetragen: {ex.Message}");
            uebrig.Add($"Kontextmenü: {ex.Message}");
        }
        try
        {
            if (File.Exists(Verknuepfung)) File.Delete(Verknuepfung);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the shortcut path is recorded; it appears in the summary warning below.
            uebrig.Add(Verknuepfung);
        }
        if (!LoeschenVersuchen(Ordner)) uebrig.Add(Ordner);
        // Also removes .neu- and .alt- folders left beside the program folder.
        ResteAufraeumen();

        if (uebrig.Count > 0)
        {
            InstallerLogService.Warn($"[Guard] Nicht alles entfernt: {string.Join(", ", uebrig)}");
            // A partial removal reports failure and lists each item that is left, one per line.
            return new GuardAusgang(false, GuardKomponente.Codes.Teilweise, string.Join(Environment.NewLine, uebrig));
        }
        InstallerLogService.Info("[Guard] Programm, Startmenü-Verknüpfung und Kontextmenü entfernt.");
        return new GuardAusgang(true, GuardKomponente.Codes.Entfernt, null);
    }

    /// <summary>Räumt liegen gebliebene Einspielungs- und Abbaureste neben dem Programmordner.</summary>
    void ResteAufraeumen()
    {
        try
        {
            if (!Directory.Exists(Eltern)) return;
            // The wildcard also matches other siblings such as "BribeRio Guard.txt"; only names
            // with the .neu- or .alt- prefix are deleted. ToArray finishes the listing before
            // anything is removed.
            foreach (var weg in Directory.EnumerateDirectories(Eltern, OrdnerName + ".*").ToArray())
            {
                var name = Path.GetFileName(weg);
                // Prefixes are compared ignoring case, so only temporary folders of this component
                // match, never other siblings.
                if (name.StartsWith(OrdnerName + NeuZusatz, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(OrdnerName + AltZusatz, StringComparison.OrdinalIgnoreCase))
                    LoeschenVersuchen(weg);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallerLogService.Warn($"[Guard] Reste nicht aufgeräumt: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes up to five attempts with a pause after each of the first four; it returns true as soon
    /// as an attempt succeeds, including when nothing exists at the path.
    /// </summary>
    bool LoeschenVersuchen(string pfad)
    {
        for (var i = 0; i < 5; i++)
        {
            try
            {
                if (Directory.Exists(pfad)) Directory.Delete(pfad, recursive: true);
                else if (File.Exists(pfad)) File.Delete(pfad);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are retried; any other exception leaves the method at
                // once.
                if (i < 4) Thread.Sleep(_loeschPause);
            }
        }
        // After the last failed attempt, success means the path has disappeared anyway, for
        // example because another process removed it.
        return !Directory.Exists(pfad) && !File.Exists(pfad);
    }

    /// <summary>
    /// Turns IO and access errors from the version reader into null instead of an exception.
    /// </summary>
    string? SicherLesen(string exe)
    {
        try { return _fassungLesen(exe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    static string FassungAusDatei(string exe)
    {
        var info = FileVersionInfo.GetVersionInfo(exe);
        // ProductVersion is tried first; FileVersion is used only when that yields null.
        return ProgrammFassung.AusProduktfassung(info.ProductVersion) ?? ProgrammFassung.AusProduktfassung(info.FileVersion);
    }

    /// <summary>Die festen Kennungen der Ausgänge.</summary>
    public static class Codes
    {
        /// <summary>
        /// The first four codes mark success; the codes that follow name reasons for a refusal or
        /// failure.
        /// </summary>
        public const string Installiert = "installiert";
        public const string Aktualisiert = "aktualisiert";
        public const string Entfernt = "entfernt";
        public const string Gestartet = "gestartet";

        public const string KeinAngebot = "kein_angebot";
        public const string FremdeAdresse = "fremde_adresse";
        public const string OhnePruefsumme = "ohne_pruefsumme";
        public const string PruefsummeFalsch = "pruefsumme_falsch";
        public const string LadenFehlgeschlagen = "laden_fehlgeschlagen";
        public const string PaketUngueltig = "paket_ungueltig";
        public const string SchonAktuell = "schon_aktuell";
        public const string Laeuft = "laeuft";
        public const string Gesperrt = "gesperrt";
        public const string OrdnerBelegt = "ordner_belegt";
        public const string ProgrammFehlt = "programm_fehlt";
        public const string NichtGestartet = "nicht_gestartet";
        public const string Teilweise = "teilweise";

        /// <summary>
        /// Holds all 17 codes declared above, so a new code must be added here as well.
        /// </summary>
        public static readonly string[] Alle =
        [
            Installiert, Aktualisiert, Entfernt, Gestartet,
            KeinAngebot, FremdeAdresse, OhnePruefsumme, PruefsummeFalsch, LadenFehlgeschlagen, PaketUngueltig, SchonAktuell,
            Laeuft, Gesperrt, OrdnerBelegt, ProgrammFehlt, NichtGestartet, Teilweise,
        ];
    }

    /// <summary>Meldet den Ladefortschritt sofort weiter.</summary>
    sealed class SofortFortschritt : IProgress<double>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, Report calls the action directly on the reporting thread
        /// without capturing a synchronization context, so the caller's sink must handle calls from
        /// that thread.
        /// </summary>
        readonly Action<double> _melden;
        public SofortFortschritt(Action<double> melden) => _melden = melden;
        public void Report(double value) => _melden(value);
    }
}
