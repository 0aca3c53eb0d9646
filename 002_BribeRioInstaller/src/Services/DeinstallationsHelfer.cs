using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BribeRio.Installer.Services;

/// <summary>
/// Die Schritte der Deinstallation – je eine Methode. Was die Schaltflaeche davor prueft,
/// sind Sicherheitsgreifer: Ein falscher Ordner darf nicht geloescht werden.
/// </summary>
public static class DeinstallationsHelfer
{
    public const string DatenOrdner = @"C:\BribeRio_Data";
    public const string InstallerPfadWert = "InstallerPath";

    /// <summary>MOVEFILE_DELAY_UNTIL_REBOOT</summary>
    private const int MovefileDelayUntilReboot = 4;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string vorhanden, string? neu, int flags);

    /// <summary>
    /// Der Claude-Unterschluessel des Installers, abgeleitet aus <see cref="ClaudeWunsch"/>.Pfad:
    /// liegt der Pfad unter <c>SOFTWARE\BribeRio\</c>, wird dieser Teil abgeschnitten,
    /// sonst bleibt der Pfad ganz.
    /// </summary>
    public static string ClaudeUnterschluessel =>
        ClaudeWunsch.Pfad.StartsWith("SOFTWARE\\BribeRio\\", StringComparison.OrdinalIgnoreCase)
            ? ClaudeWunsch.Pfad[("SOFTWARE\\BribeRio".Length + 1)..]
            : ClaudeWunsch.Pfad;

    /// <summary>
    /// Das Programm-Unterverzeichnis loeschen – nur am erwarteten Programm-Ort.
    /// </summary>
    public static Task<DeinstallationsAusgang> ProgrammOrdnerLoeschenAsync(string ordner, LoeschOrte orte)
    {
        if (!AmErwartetenOrt(ordner, orte.Programm, out string grund))
            return Task.FromResult(DeinstallationsAusgang.Fehler(grund));
        // The place check comes first; the name check inside OrdnerLoeschenAsync then runs on the
        // same normalised path.
        return OrdnerLoeschenAsync(ordner, erwarteterName: "BribeRio");
    }

    /// <summary>
    /// Der Daten-Unterordner <c>BribeRio_Data</c>. Er enthaelt die Zugangsdaten –
    /// <b>nur</b> wenn die Aktion ausdruecklich gewuenscht ist, sonst bleibt er.
    /// </summary>
    public static Task<DeinstallationsAusgang> DatenOrdnerLoeschenAsync(string ordner, bool ausdruecklichGewuenscht,
        LoeschOrte orte)
    {
        // The explicit consent is checked before the place, so the folder holding the credentials
        // is never touched without it.
        if (!ausdruecklichGewuenscht)
            return Task.FromResult(DeinstallationsAusgang.Fehler($"{ordner} wird nicht gelöscht (nicht ausdrücklich gewählt)."));
        if (!AmErwartetenOrt(ordner, orte.Daten, out string grund))
            return Task.FromResult(DeinstallationsAusgang.Fehler(grund));
        // The expected name is taken from the data place itself. For C:\BribeRio_Data it is
        // "BribeRio_Data".
        return OrdnerLoeschenAsync(ordner, erwarteterName: Path.GetFileName(ArbeitsOrdner.Normal(orte.Daten)));
    }

    /// <summary>
    /// Die Installer-Ablage loeschen – gesperrte Dateien (der laufende Installer) werden beim
    /// Neustart geloescht.
    /// </summary>
    public static Task<DeinstallationsAusgang> InstallerAblageLoeschenAsync(string ordner,
        string? laufendeExe, Func<string, bool> beimNeustartLoeschen, LoeschOrte orte)
    {
        // Only the exact installer place under the programs folder passes. The running executable
        // is handled inside the next call.
        if (!AmErwartetenOrt(ordner, orte.Installer, out string grund))
            return Task.FromResult(DeinstallationsAusgang.Fehler(grund));
        return InstallerOrdnerLoeschenAsync(ordner, laufendeExe, beimNeustartLoeschen);
    }

    /// <summary>
    /// Sicherheitsgreifer: der Ordner muss voll qualifiziert, normalisiert und am
    /// <i>erwarteten</i> Programm- oder Datenort liegen. Die fruehere blosse Endungspruefung auf
    /// <c>BribeRio</c> wies jeden gleichnamigen Pfad an (etwa <c>C:\Temp\BribeRio\sub</c>) –
    /// der Greifer prueft jetzt, dass der Ordner <b>wirklich</b> unter dem erwarteten Programm-Ort
    /// (<c>&lt;Programme&gt;\BribeRio</c>) oder dem erwarteten Datenort (<c>C:\BribeRio_Data</c>)
    /// liegt.
    /// </summary>
    private static bool AmErwartetenOrt(string ordner, string erwartet, out string grund)
    {
        grund = "";
        try
        {
            // Trimming is used only for the qualification test. Both sides are compared in
            // normalised form and ignoring case, so the folder must equal the expected place
            // exactly, not lie somewhere beneath it.
            if (!string.IsNullOrWhiteSpace(ordner) && Path.IsPathFullyQualified(ordner.Trim())
                && string.Equals(ArbeitsOrdner.Normal(ordner), ArbeitsOrdner.Normal(erwartet),
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch (Exception)
        {
            // unmoeglicher Pfad → Greifer schliesst ihn aus
        }
        grund = $"{ordner} wird nicht gelöscht (erwartet: {erwartet}).";
        return false;
    }

    /// <summary>
    /// Einen Programm- oder Datenordner loeschen: mit den Sicherheitsgreifern dieser Klasse
    /// (<see cref="SichererOrdner"/>) und als Hintergrundarbeit.
    /// </summary>
    public static async Task<DeinstallationsAusgang> OrdnerLoeschenAsync(string ordner, string erwarteterName)
    {
        if (!SichererOrdner(ordner, erwarteterName, out string voll, out string grund))
            return DeinstallationsAusgang.Fehler(grund);
        // A folder that is already missing is reported as nothing to do, not as a failure.
        if (!Directory.Exists(voll))
            return DeinstallationsAusgang.Nichts($"{voll} ist nicht vorhanden.");

        try
        {
            // The tree deletion runs in the background so the caller stays responsive. Any error
            // thrown by it becomes a Fehler result.
            await Task.Run(() => BaumLoeschen(voll)).ConfigureAwait(false);
            return DeinstallationsAusgang.Erledigt($"{voll} gelöscht.");
        }
        catch (Exception er)
        {
            return DeinstallationsAusgang.Fehler($"{voll}: {er.Message}");
        }
    }

    /// <summary>
    /// Eine einzelne Datei loeschen (z. B. die Lizenzurkunde). War die Datei nicht da,
    /// ist das kein Fehler.
    /// </summary>
    public static DeinstallationsAusgang DateiLoeschen(string pfad)
    {
        // A blank path is skipped, not treated as a failure, so a list with blank entries can
        // still end as Nichts.
        if (string.IsNullOrWhiteSpace(pfad))
            return DeinstallationsAusgang.Nichts("kein Pfad");

        try
        {
            if (!File.Exists(pfad))
                return DeinstallationsAusgang.Nichts($"{pfad} ist nicht vorhanden.");

            // The attributes are reset to Normal first, because a read-only file would make the
            // delete fail.
            File.SetAttributes(pfad, FileAttributes.Normal);
            File.Delete(pfad);
            return DeinstallationsAusgang.Erledigt($"{pfad} gelöscht.");
        }
        catch (Exception er)
        {
            return DeinstallationsAusgang.Fehler($"{pfad}: {er.Message}");
        }
    }

    /// <summary>
    /// Mehrere Dateien nacheinander.
    /// Erledigt heisst: irgendwas wurde wirklich geloescht (Meldung = dessen Pfade).
    /// Alles nicht da = Nichts (Meldung = "keine vorhanden"); jeder Ausfall genannt.
    /// </summary>
    public static DeinstallationsAusgang DateienLoeschen(IEnumerable<string> pfade)
    {
        List<DeinstallationsAusgang> ergebnisse = pfade.Select(DateiLoeschen).ToList();
        List<string> fehler = ergebnisse.Where(a => !a.Ok).Select(a => a.Meldung).ToList();
        if (fehler.Count > 0) return DeinstallationsAusgang.Fehler(string.Join("; ", fehler));
        // For an empty input, All is true, so no paths at all yields Nichts rather than Erledigt.
        if (!ergebnisse.All(a => a.Uebersprungen))
            return DeinstallationsAusgang.Erledigt(string.Join("; ", ergebnisse
                .Where(a => !a.Uebersprungen).Select(a => a.Meldung)));
        return DeinstallationsAusgang.Nichts("keine vorhanden");
    }

    /// <summary>
    /// Die Installer-Ablage entfernen: alle Dateien, dann alle Ordner – was sich nicht loeschen
    /// laesst (der gerade laufende Installer), wird beim naechsten Neustart geloescht. Wirft nie
    /// (der Aufrufer meldet das Ergebnis).
    /// </summary>
    public static async Task<DeinstallationsAusgang> InstallerOrdnerLoeschenAsync(string ordner,
        string? laufendeExe, Func<string, bool> beimNeustartLoeschen)
    {
        if (!SichererOrdner(ordner, "BribeRio Installer", out string voll, out string grund))
            return DeinstallationsAusgang.Fehler(grund);
        if (!Directory.Exists(voll))
            return DeinstallationsAusgang.Nichts($"{voll} ist nicht vorhanden.");

        // Liegt der laufende Installer nicht in diesem Ordner oder ist der Ordner selbst eine
        // Verknuepfung, genuegt die einfache Loeschung. Sonst wird Eintrag fuer Eintrag geloescht;
        // was gesperrt ist, wird fuer den naechsten Neustart vorgemerkt.
        if (!ArbeitsOrdner.IstUnter(laufendeExe, voll) || IstVerknuepfung(voll))
            return await OrdnerLoeschenAsync(voll, "BribeRio Installer").ConfigureAwait(false);

        int beimNeustart = 0;
        List<string> ungeloescht = new();
        try
        {
            (List<string> dateien, List<string> teilordnerListe) = BaumAufzaehlen(voll);

            foreach (string datei in dateien)
            {
                try
                {
                    if (!IstVerknuepfung(datei)) SchreibschutzWeg(datei);
                    File.Delete(datei);
                }
                catch
                {
                    // Every failure, not just a sharing lock, goes to the restart scheduler. Only
                    // entries it also refuses end up in the failure list.
                    if (beimNeustartLoeschen(datei)) beimNeustart++;
                    else ungeloescht.Add(datei);
                }
            }

            // Laengste zuerst — innen muss vor aussen leer sein
            foreach (string teilordner in teilordnerListe.OrderByDescending(o => o.Length).Append(voll))
            {
                try
                {
                    // The delete is deliberately non-recursive, so a folder that still holds an
                    // undeletable entry fails here and is scheduled for the restart. Its contents
                    // are never removed along with it.
                    Directory.Delete(teilordner, recursive: false);
                }
                catch
                {
                    if (beimNeustartLoeschen(teilordner)) beimNeustart++;
                    else ungeloescht.Add(teilordner);
                }
            }
        }
        catch (Exception er)
        {
            return DeinstallationsAusgang.Fehler($"{voll}: {er.Message}");
        }

        if (ungeloescht.Count > 0)
            return DeinstallationsAusgang.Fehler($"Nicht löschbar: {string.Join("; ", ungeloescht)}");
        // Scheduled entries count as success (Ok true), with BeimNeustart marking that they still
        // exist until the restart.
        return beimNeustart > 0
            ? new DeinstallationsAusgang(true, $"{voll}: {beimNeustart} Einträge werden beim nächsten Neustart gelöscht.",
                BeimNeustart: true)
            : DeinstallationsAusgang.Erledigt($"{voll} gelöscht.");
    }

    /// <summary>
    /// Registrierte Aufrufe und Zugaenge entfernen: erst die Eintraege, dann der
    /// Schluessel. Rechte-Fehler werden gemeldet, nicht verschluckt.
    /// </summary>
    public static DeinstallationsAusgang RegistryAufraeumen(RegistryKey basis, string schluessel,
        bool installerPfadLoeschen)
    {
        try
        {
            bool leer;
            using (RegistryKey? schluesselOffen = basis.OpenSubKey(schluessel, writable: true))
            {
                if (schluesselOffen == null)
                    return DeinstallationsAusgang.Nichts($"{schluessel} ist nicht vorhanden.");

                foreach (string name in schluesselOffen.GetValueNames())
                {
                    bool bleibt = !installerPfadLoeschen && string.Equals(name, InstallerPfadWert, StringComparison.OrdinalIgnoreCase);
                    // Existing values are deleted without throwing when missing, since a value can
                    // disappear between listing and deleting.
                    if (!bleibt) schluesselOffen.DeleteValue(name, throwOnMissingValue: false);
                }
                // Each subkey is removed with its whole tree, because the key itself is only
                // deleted once it is empty.
                foreach (string unter in schluesselOffen.GetSubKeyNames())
                    schluesselOffen.DeleteSubKeyTree(unter, throwOnMissingSubKey: false);

                // The empty check runs while the key is still open. The handle is closed before
                // the delete in the next step.
                leer = schluesselOffen.ValueCount == 0 && schluesselOffen.SubKeyCount == 0;
            }
            // With the InstallerPath value kept, the key is not empty, so it survives and is only
            // reported as tidied.
            if (leer) basis.DeleteSubKey(schluessel, throwOnMissingSubKey: false);
            return DeinstallationsAusgang.Erledigt(leer ? $"{schluessel} gelöscht." : $"{schluessel} aufgeräumt.");
        }
        catch (Exception er)
        {
            return DeinstallationsAusgang.Fehler($"{schluessel}: {er.Message}");
        }
    }

    /// <summary>
    /// Trifft die Meldung des Zuruecknehmens nur zu, wenn <b>nichts</b> vom Programm mehr da ist:
    /// kein Programmordner und kein Uninstall-Schluessel. Wer den Ordner nicht loeschen konnte,
    /// hat Reste hinterlassen – dann darf er nicht "nichts hinterlaesst" heissen.
    /// </summary>
    public static bool ResteVorhanden(string? programmOrdner, RegistryKey basis, string uninstallSchluessel)
    {
        // A folder that still exists counts as a remain, even if it is empty.
        if (!string.IsNullOrWhiteSpace(programmOrdner) && Directory.Exists(programmOrdner))
            return true;
        try
        {
            using RegistryKey? register = basis.OpenSubKey(uninstallSchluessel, writable: false);
            return register != null;
        }
        catch (Exception)
        {
            // A key that cannot be read counts as no remains, so this check returns false rather
            // than throwing.
            return false;
        }
    }

    /// <summary>
    /// The 64-bit view makes a 32-bit process see the same keys as a 64-bit one, instead of the
    /// redirected ones.
    /// </summary>
    public static RegistryKey Maschine()
        => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Entfernt die SQL-Server-Instanz einer Datenquelle <c>.\INSTANZ</c> mit dem Setup von SQL Server
    /// (still, Aktion Uninstall); 3010/1641 heißt: erledigt beim Neustart.
    /// </summary>
    public static async Task<DeinstallationsAusgang> SqlInstanzEntfernenAsync(string datenquelle, IProgress<string> fortschritt, CancellationToken ct)
    {
        var instanz = datenquelle.Split('\\', 2)[^1].Trim();
        var setup = SqlSetupPfad();
        if (setup is null) return DeinstallationsAusgang.Fehler(Localization.InstallerSprache.Instanz.F("Verwaltung.Deinstallieren.Sql.SetupFehlt", instanz));
        fortschritt.Report(instanz);
        var exitCode = await ProzessStartHelfer.AusfuehrenAsync(setup, $"/ACTION=Uninstall /FEATURES=SQL /INSTANCENAME=\"{instanz}\" /QUIET", ct);
        if (exitCode == 0) return DeinstallationsAusgang.Erledigt(instanz);
        return FehlerDeutung.IstErfolgMitNeustart(exitCode)
            ? new DeinstallationsAusgang(true, instanz, BeimNeustart: true)
            : DeinstallationsAusgang.Fehler(Localization.InstallerSprache.Instanz.F("Verwaltung.Deinstallieren.Sql.Exitcode", exitCode, instanz));
    }

    /// <summary>Das Setup der neuesten SQL-Server-Fassung: <c>…\Microsoft SQL Server\NNN\Bootstrap</c>, Wert
    /// <c>BootstrapDir</c>, darin <c>SQL*\setup.exe</c>; null, wenn keines da ist.</summary>
    private static string? SqlSetupPfad()
    {
        using var sql = Maschine().OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server", false);
        foreach (var fassung in sql?.GetSubKeyNames().Where(n => int.TryParse(n, out _)).OrderByDescending(int.Parse) ?? Enumerable.Empty<string>())
        {
            using var bootstrap = sql!.OpenSubKey(fassung + @"\Bootstrap", false);
            if (bootstrap?.GetValue("BootstrapDir") is not string ordner || !Directory.Exists(ordner)) continue;
            var setup = Directory.EnumerateDirectories(ordner, "SQL*").Select(d => Path.Combine(d, "setup.exe"))
                .Where(File.Exists).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (setup is not null) return setup;
        }
        return null;
    }

    /// <summary>
    /// Eine gesperrte Datei fuer den naechsten Neustart zum Loeschen vormerken.
    /// </summary>
    public static bool BeimNeustartLoeschen(string pfad)
    {
        try
        {
            // A null target with the delay flag registers the path for deletion at the next
            // restart. False means nothing was registered.
            return MoveFileEx(pfad, null, MovefileDelayUntilReboot);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Die Sicherheitsgreifer: ein Ordner muss voll qualifiziert sein, darf nicht die Wurzel sein
    /// und muss den erwarteten Namen tragen. Faellt die Pruefung falsch, wird nicht geloescht.
    /// </summary>
    private static bool SichererOrdner(string ordner, string erwarteterName, out string voll, out string grund)
    {
        voll = "";
        grund = "";
        if (string.IsNullOrWhiteSpace(ordner)) { grund = "Kein Ordner angegeben."; return false; }
        if (!Path.IsPathFullyQualified(ordner.Trim()))
        {
            grund = $"{ordner} wird nicht gelöscht (kein vollständiger Pfad).";
            return false;
        }
        string normal;
        try { voll = ArbeitsOrdner.Normal(ordner); }
        catch (Exception er)
        {
            grund = $"Ungültiger Ordner {ordner}: {er.Message}";
            return false;
        }
        // Die Wurzel ist kein loeschbares Ziel
        normal = Path.GetPathRoot(voll) ?? "";
        // Rejects a result that is not fully qualified, has no root, or is the drive root itself,
        // so "C:\" can never become a deletion target.
        if (!Path.IsPathFullyQualified(voll) || normal.Length == 0
            || string.Equals(Path.TrimEndingDirectorySeparator(normal), voll,
                StringComparison.OrdinalIgnoreCase))
        {
            grund = $"{voll} wird nicht gelöscht (kein vollständiger Unterordner).";
            return false;
        }
        // Only the last path segment is compared, ignoring case. "C:\x\BribeRio" passes here;
        // the place check in the callers restricts it further.
        if (!string.Equals(Path.GetFileName(voll), erwarteterName, StringComparison.OrdinalIgnoreCase))
        {
            grund = $"{voll} wird nicht gelöscht (erwartet: …\\{erwarteterName}).";
            return false;
        }
        return true;
    }

    /// <summary>Verknuepfung = Reparsepunkt: Link, Symlink, Junction.</summary>
    internal static bool IstVerknuepfung(string pfad)
    {
        try
        {
            return (File.GetAttributes(pfad) & FileAttributes.ReparsePoint) != 0;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>Den Windows-Schreibschutz entfernen, da er das Loeschen blockiert;
    /// die Attribute von Reparsepunkten werden nie geaendert.</summary>
    private static void SchreibschutzWeg(string pfad)
    {
        FileAttributes attribute = File.GetAttributes(pfad);
        // Only the read-only bit is cleared, and all other attributes are kept. Reparse points are
        // left untouched.
        if ((attribute & FileAttributes.ReadOnly) != 0
            && (attribute & FileAttributes.ReparsePoint) == 0)
            File.SetAttributes(pfad, attribute & ~FileAttributes.ReadOnly);
    }

    /// <summary>Einen Ordner komplett loeschen: eine Verknuepfung wird nur selbst entfernt,
    /// sonst erst der Inhalt, dann der leere Ordner. Der erste Fehler wird weitergeworfen.</summary>
    internal static bool BaumLoeschen(string ordner)
    {
        // A reparse point is removed as itself, without following its target, so deletion never
        // reaches outside the tree.
        if (IstVerknuepfung(ordner))
        {
            // Ein Reparsepunkt wird entfernt, ohne seinem Ziel zu folgen.
            Directory.Delete(ordner, recursive: false);
            return true;
        }
        Exception? erster = null;
        InhaltLoeschen(ordner, ref erster);
        try
        {
            // Der Ordner ist jetzt leer; nur noch sein Schreibschutz kann stoeren.
            SchreibschutzWeg(ordner);
            Directory.Delete(ordner, recursive: false);
        }
        catch (Exception er) when (er is IOException or UnauthorizedAccessException)
        {
            erster ??= er;
        }
        // Rethrows the first recorded error with its original stack, after every other entry has
        // been tried.
        if (erster != null) ExceptionDispatchInfo.Capture(erster).Throw();
        // Returns true only when a link was removed; a normal tree returns false.
        return false;
    }

    /// <summary>
    /// Einen nicht-leeren Ordner <b>innen nach aussen</b> loeschen: Reparsepunkte
    /// als Blatt, Dateien ohne Schreibschutz, Unterordner rekursiv. Der erste Fehler wird gemerkt,
    /// die uebrigen Eintraege werden trotzdem versucht.
    /// </summary>
    private static void InhaltLoeschen(string ordner, ref Exception? erster)
    {
        string[] eintraege;
        try
        {
            eintraege = Directory.GetFileSystemEntries(ordner, "*", EineEbene);
        }
        catch (Exception er) when (er is IOException or UnauthorizedAccessException)
        {
            // A folder that vanished in the meantime is not recorded as an error. Any other
            // enumeration failure becomes the first error, but only if none was recorded before.
            if (er is not DirectoryNotFoundException && erster == null) erster = er;
            return;
        }

        foreach (string eintrag in eintraege)
        {
            try
            {
                FileAttributes attribute = File.GetAttributes(eintrag);
                if ((attribute & FileAttributes.ReparsePoint) != 0)
                {
                    // Reparsepunkt als Blatt: nur der Link selbst wird entfernt
                    if ((attribute & FileAttributes.Directory) != 0)
                        Directory.Delete(eintrag, recursive: false);
                    else
                        File.Delete(eintrag);
                }
                else if ((attribute & FileAttributes.Directory) != 0)
                {
                    InhaltLoeschen(eintrag, ref erster);
                    // The entry is checked again because it could have become a link while its
                    // contents were being removed. The read-only flag of a link is never touched.
                    if (!IstVerknuepfung(eintrag)) SchreibschutzWeg(eintrag);
                    Directory.Delete(eintrag, recursive: false);
                }
                else
                {
                    SchreibschutzWeg(eintrag);
                    File.Delete(eintrag);
                }
            }
            catch (FileNotFoundException) { /* inzwischen anderweitig entfernt */ }
            catch (DirectoryNotFoundException) { }
            catch (Exception er) when (er is IOException or UnauthorizedAccessException)
            {
                erster ??= er;
            }
        }
    }

    /// <summary>
    /// AttributesToSkip is None, so hidden and system entries are listed and removed too.
    /// IgnoreInaccessible is false, so access errors surface instead of leaving entries silently
    /// behind.
    /// </summary>
    private static readonly EnumerationOptions EineEbene = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = false,
        ReturnSpecialDirectories = false
    };

    /// <summary>Die Baumliste, einmal durchgelaufen, vollstaendig — Links sind Blaetter</summary>
    private static (List<string> Dateien, List<string> Ordner) BaumAufzaehlen(string ordner)
    {
        List<string> dateien = new();
        List<string> ordnerListe = new();
        Stack<string> offen = new();
        offen.Push(ordner);
        while (offen.Count > 0)
        {
            // Any error while enumerating or reading attributes escapes to the caller's catch,
            // which reports the whole folder as failed.
            foreach (string eintrag in Directory.GetFileSystemEntries(offen.Pop(), "*", EineEbene))
            {
                FileAttributes attribute = File.GetAttributes(eintrag);
                if ((attribute & FileAttributes.Directory) == 0) dateien.Add(eintrag);
                else
                {
                    // A linked folder is still listed, so its link gets deleted, but it is not
                    // pushed, so its target's contents are never enumerated.
                    ordnerListe.Add(eintrag);
                    // Links sind Blaetter: der Baum darunter gehoert nicht dazu
                    if ((attribute & FileAttributes.ReparsePoint) == 0) offen.Push(eintrag);
                }
            }
        }
        return (dateien, ordnerListe);
    }

    /// <summary>
    /// Die erwarteten Orte fuer das Loeschen: Programm- und Installer-Ordner unter den Programmen,
    /// dazu der Datenordner.
    /// </summary>
    public sealed record LoeschOrte(string Programme, string Daten)
    {
        /// <summary>
        /// The data place is the fixed C:\BribeRio_Data, whatever the programs folder is.
        /// </summary>
        public static LoeschOrte Maschine
            => new(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DatenOrdner);

        public string Programm => Path.Combine(Programme, "BribeRio");
        public string Installer => Path.Combine(Programme, "BribeRio Installer");
    }
}
