using System.Security.Cryptography;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Chat-Bilder an der Wurzel: abgelegt, bevor der Prompt abgeschickt
/// wird, und nach einer Haltedauer wieder aufgeräumt.
/// </summary>
public static class ChatBilder
{
    /// <summary>
    /// Entries are lowercase with a leading dot, so they match the lowercased output of
    /// Path.GetExtension under ordinal comparison.
    /// </summary>
    private static readonly string[] Endungen =
        [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>Haltedauer — 30 Tage.</summary>
    public static readonly TimeSpan Haltedauer = TimeSpan.FromDays(30);

    /// <summary>Der standardmäßige Wurzelordner (nutzerlokal).</summary>
    public static string StandardOrdner =>
        Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "ClaudeBilder", "Chat");

    /// <summary>Legt den Wurzelordner an und liefert ihn.</summary>
    public static string Ordner(string? wurzel = null)
    {
        var dir = Path.GetFullPath(wurzel ?? StandardOrdner);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Der Unterordner einer Person (Firma + Benutzer): wird angelegt,
    /// danach wird der Wurzelordner aufgeräumt, damit er sich von selbst
    /// leert.
    /// </summary>
    public static string Bereich(int firmaId, Guid benutzerId, string? wurzel = null)
    {
        var root = Path.GetFullPath(wurzel ?? StandardOrdner);
        // Example: firmaId 7 gives "f7-" followed by the 32 hex digits of the Guid, without
        // hyphens.
        var einzel = Path.Combine(root, $"f{firmaId}-{benutzerId:N}");
        Directory.CreateDirectory(einzel);
        // RaeumeAuf deletes only files, so this folder stays even after it has been emptied.
        RaeumeAuf(root);
        return einzel;
    }

    /// <summary>
    /// Ob ein Pfad zu den Chat-Bildern dieser Person gehört — direkt im
    /// gemeinsamen Wurzelordner oder im Unterordner genau dieser Person,
    /// ohne Rücksicht auf Groß-/Kleinschreibung.
    /// </summary>
    public static bool GehoertZu(string pfad, int firmaId, Guid benutzerId, string? wurzel = null)
    {
        if (!Enthaelt(pfad, wurzel))
        {
            return false;
        }

        try
        {
            var elternordner = Path.GetDirectoryName(Path.GetFullPath(pfad)) ?? "";
            // The separator is trimmed because GetDirectoryName returns the parent without a
            // trailing separator.
            var root = Path.GetFullPath(wurzel ?? StandardOrdner).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(elternordner, root, StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    elternordner,
                    Path.Combine(root, $"f{firmaId}-{benutzerId:N}"),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ausnahme) when (ausnahme is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Legt ein Bild benannt nach seinem Inhalt ab (die ersten 16
    /// Hex-Zeichen seines SHA-256): wird dasselbe Bild erneut abgelegt,
    /// bleibt es einmal da und erneuert nur seinen Stand — die Haltedauer
    /// zählt ab dem letzten Gebrauch. Vor jedem Ablegen wird aufgeräumt.
    /// </summary>
    public static string Ablegen(byte[] inhalt, string dateiname, string? wurzel = null)
    {
        ArgumentNullException.ThrowIfNull(inhalt);
        // 62914560 bytes is 60 × 1024 × 1024.
        if (inhalt.Length == 0 || inhalt.LongLength > 62914560L)
        {
            throw new ArgumentException("Das Bild ist leer oder zu groß.", nameof(inhalt));
        }

        // Cleanup runs before the existence check, so an expired copy is written again rather than
        // refreshed.
        RaeumeAuf(wurzel);

        var endung = Path.GetExtension(dateiname ?? "").ToLowerInvariant();
        if (!Endungen.Contains(endung, StringComparer.Ordinal))
        {
            endung = ".png";
        }

        // Example: "Mein Bild (2).JPG" gives the name "Mein-Bild--2" and the extension ".jpg".
        // Non-ASCII letters also turn into '-'.
        var name = new string((Path.GetFileNameWithoutExtension(dateiname ?? "") ?? "")
            .Select(z => char.IsAsciiLetterOrDigit(z) || z is '-' or '_' ? z : '-')
            .Take(40).ToArray()).Trim('-');
        // The 16 hex characters are the first 8 bytes of the digest.
        var hash = Convert.ToHexString(SHA256.HashData(inhalt)).Substring(0, 16).ToLowerInvariant();
        var ziel = Path.Combine(Ordner(wurzel), "chat-" + hash + (name.Length == 0 ? "" : "-" + name) + endung);
        // A file counts as the same image by its name and byte length. The same bytes under a
        // different original name get a separate file.
        if (File.Exists(ziel) && new FileInfo(ziel).Length == inhalt.LongLength)  // gleiches Bild: nur der Stand erneuert sich
        {
            File.SetLastWriteTimeUtc(ziel, DateTime.UtcNow);
            return ziel;
        }

        // Erst in eine Zwischendatei im selben Ordner schreiben, dann umbenennen.
        var tmp = ziel + "." + Guid.NewGuid().ToString("N") + ".neu";
        File.WriteAllBytes(tmp, inhalt);
        File.Move(tmp, ziel, overwrite: true);
        return ziel;
    }

    /// <summary>
    /// Ob ein voll qualifizierter Pfad unterhalb des Wurzelordners liegt.
    /// </summary>
    public static bool Enthaelt(string pfad, string? wurzel = null)
    {
        // Relative paths are rejected here, so GetFullPath never resolves them against the current
        // directory.
        if (string.IsNullOrWhiteSpace(pfad) || !Path.IsPathFullyQualified(pfad))
        {
            return false;
        }

        try
        {
            // The trailing separator stops a sibling such as "Chat2" from matching the root
            // "Chat".
            var root = Path.GetFullPath(wurzel ?? StandardOrdner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(pfad).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ausnahme) when (ausnahme is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Die jüngsten Chat-Bilder direkt im Wurzelordner (nur Pfad und
    /// Änderungszeitstempel), nicht älter als <paramref name="alter"/>,
    /// nach dem Änderungszeitstempel absteigend.
    /// </summary>
    public static IReadOnlyList<(string Pfad, DateTime Ab)> Neueste(
        TimeSpan alter, int anzahl, string? wurzel = null, DateTime? jetzt = null)
    {
        if (anzahl <= 0)
        {
            return [];
        }

        try
        {
            var verzeichnis = new DirectoryInfo(Path.GetFullPath(wurzel ?? StandardOrdner));
            if (!verzeichnis.Exists)
            {
                return [];
            }

            // The bound is inclusive: with alter one day and jetzt 10:00, files written from 10:00
            // the day before are kept.
            var grenze = (jetzt ?? DateTime.UtcNow) - alter;
            // Only the top level is listed, so per-person subfolders are excluded. Enumeration is
            // lazy, so its errors surface inside this try.
            return verzeichnis.EnumerateFiles()
                .Where(d => Endungen.Contains(d.Extension.ToLowerInvariant(), StringComparer.Ordinal)
                    && d.LastWriteTimeUtc >= grenze)
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .Take(anzahl)
                .Select(d => (d.FullName, d.LastWriteTimeUtc))
                .ToList();
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// Räumt den Wurzelordner rekursiv auf: gelöscht wird, was die
    /// Haltedauer aus der letzten Schreibzeit überschritten hat.
    /// </summary>
    public static int RaeumeAuf(string? wurzel = null, DateTime? jetzt = null)
    {
        var entfernt = 0;
        try
        {
            var verzeichnis = new DirectoryInfo(Path.GetFullPath(wurzel ?? StandardOrdner));
            if (!verzeichnis.Exists)
            {
                return 0;
            }

            var grenze = (jetzt ?? DateTime.UtcNow) - Haltedauer;
            // The search is recursive and unfiltered, so subfolder files and leftover ".neu" files
            // expire too.
            foreach (var datei in verzeichnis.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (datei.LastWriteTimeUtc >= grenze)
                {
                    continue;
                }

                // A locked file is skipped so the rest still get cleaned, and only actual
                // deletions are counted.
                try
                {
                    datei.Delete();
                    entfernt++;
                }
                catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
        }

        return entfernt;
    }
}
