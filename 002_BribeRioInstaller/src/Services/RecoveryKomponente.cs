using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using BribeRio.SharedModels.Update;

namespace BribeRio.Installer.Services;

/// <summary>
/// Das Notfall-Werkzeug BribeRio Recovery liegt in einem eigenen Programmordner unter
/// <em>Programmdateien</em>:
/// <c>BribeRio Recovery\BribeRioRecovery.exe</c> plus eine
/// Verknüpfung im gemeinsamen Startmenü. Diese Komponente installiert, aktualisiert,
/// startet und entfernt es.
/// </summary>
/// <remarks>
/// <para>
/// <b>Ablauf einer Installation oder eines Updates</b>: Das geladene Paket wird nach
/// Größe und SHA-256 geprüft und in ein Geschwisterverzeichnis mit Zufallsendung
/// entpackt. Dann wird der alte Baum beiseitegelegt, der neue an seinen Platz gegeben
/// und danach die Startmenü-Verknüpfung gelegt. Fällt der letzte Schritt aus, bleibt
/// das Programm trotzdem am Platz.
/// </para>
/// <para>
/// Ersetzt oder entfernt wird nur, wenn keine Recovery aus dem Programmordner läuft
/// (<see cref="IRecoverySystem.Laufende"/>) und die Ersetzen-Sperre frei ist.
/// </para>
/// <para>
/// <b>Tragbarer Modus.</b> Liegt <c>portable.txt</c> neben der EXE, liegen die Daten im
/// Ordner <c>BribeRio Recovery Daten</c> daneben. Ein Update nimmt Merkdatei und
/// Datenordner in den neuen Baum mit; gelingt das nicht, bleibt der alte Baum unter
/// seinem <c>.alt-</c>-Namen liegen. <em>Deinstallieren</em> löscht Programm und
/// Verknüpfung, lässt aber Merkdatei und Datenordner stehen.
/// </para>
/// </remarks>
public sealed class RecoveryKomponente
{
    public const string Programm = "BribeRioRecovery.exe";
    public const string ProzessName = "BribeRioRecovery";
    public const string OrdnerName = "BribeRio Recovery";
    public const string VerknuepfungName = "BribeRio Recovery.lnk";
    /// <summary>Die Webseite zu Recovery.</summary>
    public const string Webseite = "https://recovery.briberio.example";

    /// <summary>Tragbarer Modus: liegt diese Datei neben der EXE, sammelt Recovery seine
    /// Daten im Programmordner statt im Profil des Nutzers.</summary>
    public const string TragbarMerkdatei = "portable.txt";
    /// <summary>Datenordner des tragbaren Modus.</summary>
    public const string TragbarDatenOrdner = "BribeRio Recovery Daten";
    /// <summary>Endung des Zwischenordners, in den das Paket entpackt wird.</summary>
    private const string NeuZusatz = ".neu-";
    /// <summary>Endung des Zwischenordners für den beiseitegelegten Alt-Baum.</summary>
    private const string AltZusatz = ".alt-";

    private readonly IRecoverySystem _system;
    private readonly Func<string, string, IProgress<double>?, CancellationToken, Task> _laden;
    private readonly Func<string> _arbeitsOrdner;
    private readonly Func<string, string?> _fassungLesen;
    private readonly string _sperre;
    private readonly TimeSpan _sperreWarten;
    private readonly TimeSpan _loeschPause;

    /// <param name="ordner">Ziel. Standard: <see cref="StandardOrdner"/>.</param>
    /// <param name="verknuepfung">Startmenü-Verknüpfung; Standard:
    /// <see cref="StandardVerknuepfung"/>.</param>
    /// <param name="system">Prozesse, Start und Verknüpfung; Standard:
    /// <see cref="WindowsRecoverySystem"/>.</param>
    /// <param name="laden">Holt Pakete von der Update-Quelle; Standard
    /// <c>UpdateQuelle.LadeAsync</c> über <see cref="MainViewModel.SharedHttp"/>.</param>
    /// <param name="arbeitsOrdner">Liefert einen Arbeitsordner; Standard
    /// <c>ArbeitsOrdner.Neu</c>.</param>
    /// <param name="fassungLesen">Fassung der installierten EXE; Standard aus Produkt- oder
    /// Dateiversion.</param>
    /// <param name="sperre">Pfad der Ersetzen-Sperre; Standard
    /// <c>ErsetzenSperre.StandardPfad</c>.</param>
    /// <param name="sperreWarten">Wie lange auf den Vorgang eines anderen gewartet wird.</param>
    /// <param name="loeschPause">Pause zwischen den Löschversuchen.</param>
    public RecoveryKomponente(
        string? ordner = null,
        string? verknuepfung = null,
        IRecoverySystem? system = null,
        Func<string, string, IProgress<double>?, CancellationToken, Task>? laden = null,
        Func<string>? arbeitsOrdner = null,
        Func<string, string?>? fassungLesen = null,
        string? sperre = null,
        TimeSpan? sperreWarten = null,
        TimeSpan? loeschPause = null)
    {
        Ordner = ArbeitsOrdner.Normal(ordner ?? StandardOrdner);
        Verknuepfung = verknuepfung ?? StandardVerknuepfung;
        _system = system ?? new WindowsRecoverySystem();
        _laden = laden
                 ?? ((url, ziel, fortschritt, ct) =>
                     UpdateQuelle.LadeAsync(MainViewModel.SharedHttp, url, ziel, fortschritt, ct));
        _arbeitsOrdner = arbeitsOrdner ?? (() => ArbeitsOrdner.Neu());
        _fassungLesen = fassungLesen ?? FassungAusDatei;
        _sperre = sperre ?? ErsetzenSperre.StandardPfad;
        // Default wait for the replace lock is 30 s. Default pause between delete attempts is 500
        // ms.
        _sperreWarten = sperreWarten ?? TimeSpan.FromSeconds(30);
        _loeschPause = loeschPause ?? TimeSpan.FromMilliseconds(500);
    }

    /// <summary>Wohin Recovery gehört.</summary>
    public static string StandardOrdner =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            OrdnerName);

    /// <summary>Eine Verknüpfung im gemeinsamen Startmenü.</summary>
    public static string StandardVerknuepfung =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            "Programs", VerknuepfungName);

    /// <summary>Der Ort, unter dem Recovery liegt oder gesucht wird.</summary>
    public string Ordner { get; }

    /// <summary>Startmenü-Verknüpfung.</summary>
    public string Verknuepfung { get; }

    /// <summary>Die Programmdatei.</summary>
    public string ProgrammPfad => Path.Combine(Ordner, Programm);

    /// <summary>Wo die Zwischenordner des Ziels neben ihm liegen.</summary>
    private string Eltern => Path.GetDirectoryName(Ordner)
        ?? throw new InvalidOperationException("Programmordner ohne Elternordner.");

    /// <summary>
    /// Zustand des Programmordners: ob die Programmdatei da ist, ihre Fassung, ob Recovery
    /// läuft und ob ohne Programmdatei noch Ordner oder Verknüpfung übrig sind.
    /// </summary>
    public RecoveryStand Lesen(RecoveryFeedErgebnis? feed)
    {
        var installiert = File.Exists(ProgrammPfad);
        string? fassung = null;
        if (installiert)
        {
            // Only IO and access errors are swallowed. An unreadable version stays null, which
            // makes RecoveryStand.UpdateVerfuegbar true when a feed is ready.
            try { fassung = _fassungLesen(ProgrammPfad); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Leftovers are only reported when the program file is missing.
        var resteDa = !installiert && (Directory.Exists(Ordner) || File.Exists(Verknuepfung));
        // The process list is only queried when the program file exists.
        return new RecoveryStand(installiert, fassung, installiert && Laeuft(),
            resteDa, feed ?? RecoveryFeedErgebnis.NichtGeprueft);
    }

    /// <summary>Läuft gerade eine Recovery aus dem Programmordner?</summary>
    public bool Laeuft()
    {
        try
        {
            // A failing process query counts as "not running" and is logged as a warning.
            return AppInstanzWaechter.Blockierende(_system.Laufende(), Ordner).Count > 0;
        }
        catch (Exception ex)
        {
            InstallerLogService.Warn("[Recovery] Prozessliste nicht lesbar: " + ex.Message);
            return false;
        }
    }

    /// <summary>Lädt das Paket des Feeds, prüft es und tauscht es ein (Installieren oder Aktualisieren).</summary>
    public async Task<RecoveryAusgang> EinspielenAsync(RecoveryFeed feed, IProgress<RecoveryFortschritt> fortschritt, CancellationToken ct)
    {
        var update = File.Exists(ProgrammPfad);
        var ordner = _arbeitsOrdner();
        var zip = Path.Combine(ordner, ProzessName + ".zip");
        try
        {
            await _laden(feed.Url, zip, new SofortFortschritt(p => fortschritt.Report(new RecoveryFortschritt(RecoveryPhase.Laden, p))), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { LoeschenVersuchen(ordner); throw; }
        catch (Exception ex)
        {
            InstallerLogService.Warn($"[Recovery] Paket nicht geladen: {ex.Message}");
            LoeschenVersuchen(ordner);
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.LadenFehlgeschlagen, ex.Message);
        }

        try
        {
            fortschritt.Report(new RecoveryFortschritt(RecoveryPhase.Pruefen, 1));
            var geprueft = await Task.Run(() => PaketPruefen(zip, feed), ct).ConfigureAwait(false);
            if (geprueft is not null) return geprueft;
            fortschritt.Report(new RecoveryFortschritt(RecoveryPhase.Entpacken, 0));
            return await Task.Run(() => Tauschen(zip, feed, update), ct).ConfigureAwait(false);
        }
        finally
        {
            LoeschenVersuchen(ordner);
        }
    }

    /// <summary>
    /// Größe, SHA-256 und Vollständigkeit nach dem Laden; <see langword="null"/>, wenn das
    /// Paket passt.
    /// </summary>
    private static RecoveryAusgang? PaketPruefen(string zip, RecoveryFeed feed)
    {
        if (!File.Exists(zip))
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.LadenFehlgeschlagen);

        var groesse = new FileInfo(zip).Length;
        // The size must match exactly. It is checked before the hash because that is cheap. A size
        // mismatch and a hash mismatch both report PruefsummeFalsch.
        if (groesse != feed.Groesse)
        {
            InstallerLogService.Warn(
                $"[Recovery] Paket hat {groesse} statt {feed.Groesse} Bytes – nichts installiert.");
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.PruefsummeFalsch,
                $"{groesse} statt {feed.Groesse} Bytes");
        }
        if (!UpdateQuelle.Sha256Passt(zip, feed.Sha256))
        {
            InstallerLogService.Warn("[Recovery] Prüfsumme des Pakets passt nicht – nichts installiert.");
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.PruefsummeFalsch, "SHA-256 ≠ " + feed.Sha256);
        }
        if (!PaketVollstaendig(zip, out var grund))
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.PaketUngueltig, grund);
        return null;
    }

    /// <summary>
    /// Die Programmdatei muss in der Wurzel des Pakets liegen, und das Paket darf weder
    /// Merkdatei noch Datenordner des tragbaren Modus enthalten. Geprüft werden nur die
    /// Einträge des Archivs, entpackt wird nichts.
    /// </summary>
    internal static bool PaketVollstaendig(string zip, out string? grund)
    {
        try
        {
            using var archiv = ZipFile.OpenRead(zip);
            // Backslashes are turned into '/' so archives written with Windows separators match
            // the checks. The program is compared against the full entry name, so only a
            // root-level entry counts: "bin/BribeRioRecovery.exe" does not match.
            var namen = archiv.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
            if (!namen.Contains(Programm, StringComparer.OrdinalIgnoreCase))
            {
                grund = $"{Programm} fehlt in der Wurzel des Pakets.";
                return false;
            }
            // Daten des tragbaren Modus gehören nicht ins Paket.
            var verboten = namen.FirstOrDefault(n =>
                string.Equals(n, TragbarMerkdatei, StringComparison.OrdinalIgnoreCase)
                || n.StartsWith(TragbarDatenOrdner + "/", StringComparison.OrdinalIgnoreCase));
            if (verboten is not null)
            {
                grund = "Das Paket enthält den tragbaren Modus: " + verboten;
                return false;
            }
            grund = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                       or UnauthorizedAccessException)
        {
            grund = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Entpackt <i>neben</i> dem Ziel unter einer Zufallsendung und legt den alten Stand
    /// erst weg, wenn der neue liegt. Merkdatei und Datenordner des tragbaren Modus wandern
    /// aus dem alten in den neuen Baum (<see cref="TragbarMitnehmen"/>); gelingt das nicht,
    /// bleibt der alte Baum unter <c>.alt-</c> liegen und die Meldung nennt den Weg.
    /// </summary>
    private RecoveryAusgang Tauschen(string zip, RecoveryFeed feed, bool update)
    {
        // The lock is taken before the running check and held for the whole swap, so no second
        // installer can interleave its own check and move with this one. It waits up to
        // _sperreWarten, which is 30 s by default.
        using var sperre = ErsetzenSperre.Versuche(_sperre, _sperreWarten);
        if (sperre is null)
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.Gesperrt);
        // Unter der Sperre prüfen, ob Recovery läuft.
        if (File.Exists(ProgrammPfad) && Laeuft())
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.Laeuft);

        // Cleanup runs under the lock, so it cannot delete another run's in-flight neu/alt
        // folders. It runs before this run's folders are created, so it never touches them.
        ResteAufraeumen();

        // The neu and alt folders share one 8-hex-digit suffix taken from a fresh GUID in "N" form
        // (32 hex digits), so one run's pair is recognisable together. For example, "BribeRio
        // Recovery.neu-3f9c01ab" pairs with "BribeRio Recovery.alt-3f9c01ab". The suffixes are
        // built by appending to Ordner, so Ordner must not end in a path separator.
        var zielname = Guid.NewGuid().ToString("N").Substring(0, 8);
        var neu = Ordner + NeuZusatz + zielname;
        var alt = Ordner + AltZusatz + zielname;
        try
        {
            Directory.CreateDirectory(Eltern);
            // Extracting into a sibling of Ordner keeps both trees under one parent folder, so the
            // Directory.Move calls below stay renames on one volume. Directory.Move throws across
            // volumes.
            ZipFile.ExtractToDirectory(zip, neu);
            // Checked again on disk after extraction, independent of PaketVollstaendig's check on
            // the archive entries.
            if (!File.Exists(Path.Combine(neu, Programm)))
            {
                LoeschenVersuchen(neu);
                return new RecoveryAusgang(false, RecoveryKomponente.Codes.PaketUngueltig,
                    $"{Programm} fehlt nach dem Entpacken.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or InvalidDataException)
        {
            InstallerLogService.Error("[Recovery] Paket nicht entpackt", ex);
            LoeschenVersuchen(neu);
            // Every extraction failure, including a corrupt archive, is reported as OrdnerBelegt.
            // Only the half-written neu folder is removed, and Ordner is untouched at this point.
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.OrdnerBelegt, ex.Message);
        }

        // (2) Alten Ordner beiseitelegen, solange der neue noch unter seinem
        //     Zwischennamen liegt.
        var ausgelagert = Directory.Exists(Ordner);
        try
        {
            if (ausgelagert)
            {
                // Verschieben statt in den vorhandenen Ordner entpacken: sonst blieben alte
                // Dateien neben den neuen liegen. Schlägt das fehl, liegt der alte Baum noch
                // am Ort und nur der Zwischenordner wird aufgeräumt.
                Directory.Move(Ordner, alt);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallerLogService.Error("[Recovery] Programmordner nicht beiseitegelegt", ex);
            LoeschenVersuchen(neu);
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.OrdnerBelegt, ex.Message);
        }

        // (3) Neuer Stand an seinen Platz. Gelingt das nicht, geht der alte
        //     Ordner wieder an seinen Platz.
        try
        {
            // Between the move away above and this move, Ordner does not exist. Lesen and Laeuft
            // run without the lock, so they can report "not installed" during that window.
            Directory.Move(neu, Ordner);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallerLogService.Error("[Recovery] Neue Fassung nicht an ihren Platz gelegt – alte zurück", ex);
            try
            {
                // Restoring only applies when the old tree was actually moved. If this move also
                // fails, the old tree stays under alt and is only logged.
                if (ausgelagert)
                    Directory.Move(alt, Ordner);
            }
            catch (Exception zurueck) when (zurueck is IOException or UnauthorizedAccessException)
            {
                // Die alte Fassung bleibt unter ihrem .alt-Namen liegen.
                InstallerLogService.Error("[Recovery] Alte Fassung liegt unter " + alt, zurueck);
            }
            // neu is deleted only after the restore attempt, so a failed restore never loses both
            // trees.
            LoeschenVersuchen(neu);
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.OrdnerBelegt, ex.Message);
        }

        // (4) Der tragbare Modus überlebt: Merkdatei und Datenordner wandern in den neuen
        //     Ordner; der alte Baum wird nur gelöscht, wenn das gelungen ist.
        var hinweise = new List<string>();
        if (ausgelagert)
        {
            // The old tree is deleted only when every portable item has moved. Otherwise it stays
            // under its .alt- name, and ResteAufraeumen keeps .alt- folders that still hold
            // portable data. An .alt- folder whose portable data all moved is removed on a later
            // run.
            if (TragbarMitnehmen(alt, Ordner, hinweise))
                LoeschenVersuchen(alt);
            else
                hinweise.Add("Die vorige Fassung liegt noch unter " + alt);
        }

        try
        {
            // Any exception is caught here, because the program is already in place. The result
            // stays Ok, and the message is passed back in Details.
            _system.VerknuepfungAnlegen(Verknuepfung, ProgrammPfad);
        }
        catch (Exception ex)
        {
            // Das Programm steht – eine fehlende Verknüpfung wird nur gemeldet.
            InstallerLogService.Warn("[Recovery] Startmenü-Verknüpfung nicht angelegt: " + ex.Message);
            hinweise.Add("Startmenü: " + ex.Message);
        }

        InstallerLogService.Info(
            $"[Recovery] Fassung {feed.Fassung} nach {Ordner} gelegt ({(update ? "Update" : "neu")}).");
        return new RecoveryAusgang(true,
            update ? RecoveryKomponente.Codes.Aktualisiert : RecoveryKomponente.Codes.Installiert,
            hinweise.Count == 0 ? null : string.Join(Environment.NewLine, hinweise));
    }

    /// <summary>
    /// Verschiebt <c>portable.txt</c> und <c>BribeRio Recovery Daten</c> vom alten in den
    /// neuen Ordner. Rückgabe <see langword="false"/>, wenn etwas davon nicht verschoben
    /// werden konnte.
    /// </summary>
    private static bool TragbarMitnehmen(string von, string nach, List<string> hinweise)
    {
        var uebernommen = true;
        foreach (var name in new[] { TragbarMerkdatei, TragbarDatenOrdner })
        {
            var quelle = Path.Combine(von, name);
            var ziel = Path.Combine(nach, name);
            try
            {
                // The package never contains these names (PaketVollstaendig rejects that), so the
                // targets in the new tree are absent and the moves do not hit an existing file. A
                // failure on the first item does not stop the second. If neither item exists, the
                // result is true.
                if (File.Exists(quelle))
                    File.Move(quelle, ziel);
                else if (Directory.Exists(quelle))
                    Directory.Move(quelle, ziel);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                InstallerLogService.Warn("[Recovery] Tragbarer Modus nicht übernommen (" + name + "): " + ex.Message);
                hinweise.Add(name + ": " + ex.Message);
                uebernommen = false;
            }
        }
        return uebernommen;
    }

    /// <summary>
    /// Startet die installierte Recovery in der angegebenen Benutzerlage.
    /// </summary>
    public RecoveryAusgang Starten(InstallerBenutzerLage lage)
    {
        if (!File.Exists(ProgrammPfad))
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.ProgrammFehlt);
        if (!_system.Starte(ProgrammPfad, lage))
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.NichtGestartet,
                lage.IstSitzungsbenutzer ? null : lage.ProzessKonto);
        return new RecoveryAusgang(true, RecoveryKomponente.Codes.Gestartet);
    }

    /// <summary>
    /// Verknüpfung und Programm weg, <b>Daten im tragbaren Modus (<see cref="Ordner"/>
    /// mit <c>portable.txt</c> und <c>BribeRio Recovery Daten</c>) bleiben</b>.
    /// </summary>
    public RecoveryAusgang Abbauen()
    {
        // Vor und unter der Sperre prüfen, ob Recovery läuft.
        if (Laeuft())
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.Laeuft);
        using var sperre = ErsetzenSperre.Versuche(_sperre, _sperreWarten);
        if (sperre is null)
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.Gesperrt);
        // The check before the lock avoids waiting up to _sperreWarten when Recovery is plainly
        // running. This repeat under the lock is the one that counts.
        if (Laeuft())
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.Laeuft);

        var reste = new List<string>();

        try
        {
            if (File.Exists(Verknuepfung))
                File.Delete(Verknuepfung);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reste.Add(Verknuepfung);
        }

        // Portable data is detected by either the marker file or the data folder. In that case
        // Ordner itself stays, and only the other entries are removed.
        var datenDa = Directory.Exists(Ordner)
                      && (File.Exists(Path.Combine(Ordner, TragbarMerkdatei))
                          || Directory.Exists(Path.Combine(Ordner, TragbarDatenOrdner)));
        if (datenDa)
        {
            foreach (var eintrag in Directory.EnumerateFileSystemEntries(Ordner).ToList())
            {
                // Liste vorab ziehen, weil während der Aufzählung gelöscht wird.
                var name = Path.GetFileName(eintrag);
                // Both portable names are matched case-insensitively. Entries that cannot be
                // deleted go to reste; entries that are deleted do not.
                if (!string.Equals(name, TragbarMerkdatei, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(name, TragbarDatenOrdner, StringComparison.OrdinalIgnoreCase)
                    && !LoeschenVersuchen(eintrag))
                    reste.Add(eintrag);
            }
        }
        else if (!LoeschenVersuchen(Ordner))
        {
            reste.Add(Ordner);
        }

        // Verwaiste Zwischenordner aufräumen; .alt- mit Daten des tragbaren Modus bleibt.
        ResteAufraeumen();

        // Leftovers take precedence: even with portable data present, the result is Teilweise with
        // Ok false.
        if (reste.Count > 0)
        {
            InstallerLogService.Warn("[Recovery] Nicht alles entfernt: " + string.Join(", ", reste));
            return new RecoveryAusgang(false, RecoveryKomponente.Codes.Teilweise,
                string.Join(Environment.NewLine, reste));
        }
        if (datenDa)
        {
            InstallerLogService.Info("[Recovery] Programm entfernt, Daten des tragbaren Modus bleiben in " + Ordner + ".");
            return new RecoveryAusgang(true, RecoveryKomponente.Codes.DatenBleiben, Ordner);
        }
        InstallerLogService.Info("[Recovery] Programm und Startmenü-Verknüpfung entfernt.");
        return new RecoveryAusgang(true, RecoveryKomponente.Codes.Entfernt);
    }

    /// <summary>
    /// Räumt Zwischenordner früherer Durchgänge neben dem Ziel auf:
    /// <c>BribeRio Recovery.neu-</c>-Ordner immer, <c>BribeRio Recovery.alt-</c>-Ordner
    /// nur, wenn sie keine Daten des tragbaren Modus enthalten.
    /// </summary>
    private void ResteAufraeumen()
    {
        try
        {
            if (!Directory.Exists(Eltern))
                return;
            // The wildcard can also match other names, such as "BribeRio Recovery.bak". Only names
            // with the exact .neu- or .alt- prefix are touched.
            foreach (var ordner in Directory.EnumerateDirectories(Eltern, "BribeRio Recovery.*").ToList())
            {
                var name = Path.GetFileName(ordner);
                var neu = name.StartsWith(OrdnerName + NeuZusatz, StringComparison.OrdinalIgnoreCase);
                var alt = name.StartsWith(OrdnerName + AltZusatz, StringComparison.OrdinalIgnoreCase);
                if (!(neu || alt))
                    continue;
                // .alt- mit Merkdatei oder Datenordner bleibt stehen.
                var traegtModus = alt
                    && (File.Exists(Path.Combine(ordner, TragbarMerkdatei))
                        || Directory.Exists(Path.Combine(ordner, TragbarDatenOrdner)));
                if (traegtModus)
                    continue;
                LoeschenVersuchen(ordner);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallerLogService.Warn("[Recovery] Reste nicht aufgeräumt: " + ex.Message);
        }
    }

    /// <summary>
    /// Löscht Datei oder Ordner mit bis zu fünf Versuchen. Rückgabe
    /// <see langword="false"/>, wenn nach allen Versuchen noch etwas liegt.
    /// </summary>
    private bool LoeschenVersuchen(string pfad)
    {
        const int Versuche = 5;
        // Five attempts with four pauses in between. With the default 500 ms that blocks the
        // calling thread for up to 2 s.
        for (var i = 0; i < Versuche; i++)
        {
            try
            {
                // A path that does not exist counts as deleted on the first attempt.
                if (Directory.Exists(pfad))
                    Directory.Delete(pfad, recursive: true);
                else if (File.Exists(pfad))
                    File.Delete(pfad);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (i < Versuche - 1)
                    Thread.Sleep(_loeschPause);
            }
        }
        // A path that vanished even though the last attempt threw still counts as success.
        return !Directory.Exists(pfad) && !File.Exists(pfad);
    }

    /// <summary>
    /// Liest die Fassung der EXE; bei Zugriffsfehlern <see langword="null"/>.
    /// </summary>
    private string? SicherLesen(string exe)
    {
        try { return _fassungLesen(exe); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? FassungAusDatei(string exe)
    {
        var info = FileVersionInfo.GetVersionInfo(exe);
        // ProductVersion is preferred; FileVersion is used only when the product version yields
        // null.
        return RecoveryFassung.AusProduktfassung(info.ProductVersion)
               ?? RecoveryFassung.AusProduktfassung(info.FileVersion);
    }

    /// <summary>
    /// Ergebnis- und Fehlercodes der Komponente.
    /// </summary>
    public static class Codes
    {
        public const string Installiert = "installiert";
        public const string Aktualisiert = "aktualisiert";
        public const string Entfernt = "entfernt";
        public const string Gestartet = "gestartet";
        public const string DatenBleiben = "daten_bleiben";
        public const string KeinAngebot = "kein_angebot";
        public const string FremdeAdresse = "fremde_adresse";
        public const string OhnePruefsumme = "ohne_pruefsumme";
        public const string PruefsummeFalsch = "pruefsumme_falsch";
        public const string LadenFehlgeschlagen = "laden_fehlgeschlagen";
        public const string PaketUngueltig = "paket_ungueltig";
        public const string SchonAktuell = "schon_aktuell";
        public const string Laeuft = "laeuft";
        /// <summary>Ein anderer Vorgang hält die Ersetzen-Sperre.</summary>
        public const string Gesperrt = "gesperrt";
        public const string OrdnerBelegt = "ordner_belegt";
        public const string ProgrammFehlt = "programm_fehlt";
        public const string NichtGestartet = "nicht_gestartet";
        public const string Teilweise = "teilweise";

        /// <summary>
        /// Alle Codes.
        /// </summary>
        public static readonly string[] Alle =
        {
            Installiert, Aktualisiert, Entfernt, Gestartet, DatenBleiben,
            KeinAngebot, FremdeAdresse, OhnePruefsumme, PruefsummeFalsch, LadenFehlgeschlagen,
            PaketUngueltig, SchonAktuell, Laeuft, Gesperrt,
            OrdnerBelegt, ProgrammFehlt, NichtGestartet, Teilweise
        };
    }

    /// <summary>
    /// Meldet sofort im aufrufenden Thread.
    /// </summary>
    private sealed class SofortFortschritt : IProgress<double>
    {
        private readonly Action<double> _melden;
        public SofortFortschritt(Action<double> melden) => _melden = melden;
        /// <summary>
        /// Report calls the action synchronously on the reporting thread. It does not post to a
        /// captured context the way Progress&lt;T&gt; does.
        /// </summary>
        public void Report(double value) => _melden(value);
    }
}

/// <summary>
/// Zustand des Programmordners. <i>Installiert</i> meint
/// „Programmdatei ist da" (siehe <c>RecoveryKomponente.Lesen</c>).
/// </summary>
public sealed record RecoveryStand(
    bool Installiert, string? Fassung, bool Laeuft, bool ResteDa,
    RecoveryFeedErgebnis Feed)
{
    /// <summary>Installiert, Feed bereit und dessen Fassung neuer als die installierte
    /// (oder diese unbekannt).</summary>
    public bool UpdateVerfuegbar =>
        Installiert && Feed.IstBereit
        && (Fassung is null || RecoveryFassung.IstNeuer(Feed.Feed.Fassung, Fassung));
}

/// <summary>Ausgang einer Bedienung mit einem Code aus
/// <see cref="RecoveryKomponente.Codes"/>.</summary>
public sealed record RecoveryAusgang(bool Ok, string Code, string? Details = null);
