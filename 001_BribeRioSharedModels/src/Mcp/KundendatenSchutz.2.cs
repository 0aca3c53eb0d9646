using System.Text.Json;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Schalter für den Kundendaten-Schutz: Solange die Datei existiert, erreichen Kundendaten die KI
/// nur als Platzhalter. Die Datei ist die einzige geteilte Wahrheit zwischen der Desktop-App
/// (schaltet) und dem MCP-Prozess (maskiert). Fehlt sie, ist der Schutz aus; ein defekter Inhalt
/// lässt ihn an.
/// </summary>
public static class KundendatenSchutz
{
    /// <summary>Standard-Datei im lokalen Anwendungsdatenordner.</summary>
    public static string StandardPfad => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BribeRio", "claude-datenschutz.json");

    /// <summary>
    /// Returns true unless the file is missing; any unreadable content or JSON other than an object
    /// with "aktiv": false counts as active.
    /// </summary>
    public static bool IstAktiv(string? pfad = null)
    {
        pfad ??= StandardPfad;
        try
        {
            if (!File.Exists(pfad)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(pfad));
            // Only an explicit JSON false turns protection off; "aktiv": "false", 0 or a missing
            // key all leave it on.
            return !(doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("aktiv", out var aktiv)
                && aktiv.ValueKind == JsonValueKind.False);
        }
        catch
        {
            // Read or parse errors, including a file locked mid-write, report protection as
            // active.
            return true;   // im Zweifel aktiv
        }
    }

    /// <summary>Schaltet den Schutz ein, indem die Schalter-Datei geschrieben wird.</summary>
    public static void Einschalten(string? pfad = null)
    {
        pfad ??= StandardPfad;
        // The switch file may be the first file in the folder, so the folder is created before
        // writing.
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, JsonSerializer.Serialize(
            new { aktiv = true, seit = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                  hinweis = "Kundendaten erreichen die KI nur als Platzhalter " +
                            "(K-17, [E-Mail K-17] …); alle übrigen Daten bleiben vollständig. " +
                            "Datei löschen = aus." },
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Schaltet den Schutz aus, indem die Schalter-Datei gelöscht wird.</summary>
    public static void Ausschalten(string? pfad = null)
    {
        pfad ??= StandardPfad;
        // Deleting is the only way to switch off; a missing file already means off, so this is a
        // no-op then.
        if (File.Exists(pfad)) File.Delete(pfad);
    }
}
