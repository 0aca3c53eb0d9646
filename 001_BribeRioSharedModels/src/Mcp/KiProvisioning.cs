namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Was sich von einer Konfigurationsdatei sagen lässt, ohne sie anzurühren.
/// </summary>
public sealed record KiDateiBefund(
    /// <summary>Datei lesbar.</summary>
    bool Lesbar,
    /// <summary>Datei schreibbar.</summary>
    bool Schreibbar,
    /// <summary>BribeRio-Eintrag schon drin.</summary>
    bool EintragVorhanden,
    /// <summary>Fertiger Eintragsbefehl fürs Terminal.</summary>
    string? Befehl = null);

/// <summary>Dateizugriff der Programmverwaltung.</summary>
internal static class KiDateiZugriff
{
    /// <summary>UTF-8 ohne BOM.</summary>
    public static readonly System.Text.UTF8Encoding Utf8OhneBom = new(false);

    /// <summary>Zeilenende der Datei weitermachen (Windows CRLF, Unix LF), bei leerer Datei oder ohne Zeilenumbruch das des Systems.</summary>
    public static string ZeilenendeVon(string? inhalt)
    {
        // With no content there is no line ending to copy, so null and "" both fall back to the
        // system's.
        if (string.IsNullOrEmpty(inhalt)) return System.Environment.NewLine;
        // CRLF is checked before LF because every CRLF also contains "\n"; the reverse order would
        // treat Windows files as Unix.
        if (inhalt.Contains("\r\n", System.StringComparison.Ordinal)) return "\r\n";
        return inhalt.Contains('\n') ? "\n" : System.Environment.NewLine;
    }

    /// <summary>
    /// Datei über eine Zwischendatei ersetzen; der alte Inhalt bleibt einmalig als <c>.vor-briberio.bak</c> daneben.
    /// </summary>
    public static void SchreibeAtomar(string pfad, string? alt, string neu)
    {
        // Creates the parent folder so the first write into a missing config folder works.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pfad)!);
        var bak = pfad + ".vor-briberio.bak";
        // Backup only when an old file existed and no backup exists yet, so repeated runs keep the
        // very first original.
        if (alt is not null && !System.IO.File.Exists(bak)) System.IO.File.WriteAllText(bak, alt, Utf8OhneBom);
        var zwischen = pfad + ".oo-neu";
        // The new content goes to a side file first; a failing write leaves the real file
        // untouched.
        System.IO.File.WriteAllText(zwischen, neu, Utf8OhneBom);
        System.IO.File.Move(zwischen, pfad, overwrite: true);
    }

    /// <summary>Dateipfade gleichen sich, ohne Leerraum am Rand und ohne Rücksicht auf Groß-/Kleinschreibung.</summary>
    public static bool GleicherPfad(string? a, string? b)
        => a is not null && b is not null && string.Equals(a.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);
}
