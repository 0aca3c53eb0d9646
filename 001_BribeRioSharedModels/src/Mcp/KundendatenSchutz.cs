using System.IO;
using System.Text.Json;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Datenschutz-Schalter für die KI-Anmeldung. Ist er eingeschaltet, erreichen
/// echte Kundendaten die KI nur als Platzhalter. Alles andere bleibt vollständig.
///
/// Der Schalter ist eine Datei im Profil: gibt es sie, ist er eingeschaltet.
/// </summary>
public static class KundendatenSchutz
{
    public static string StandardPfad => Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "claude-datenschutz.json");

    /// <summary>
    /// Any readable file counts as on unless its root is an object whose "aktiv" is the literal
    /// false. Only a missing file means off.
    /// </summary>
    public static bool IstAktiv(string? pfad = null)
    {
        pfad ??= StandardPfad;
        try
        {
            if (!File.Exists(pfad))
                return false;
            using var json = JsonDocument.Parse(File.ReadAllText(pfad));
            // A non-object root, a missing "aktiv", or a value such as the string "false" or 0 all
            // keep the switch on.
            return json.RootElement.ValueKind != JsonValueKind.Object
                   || !json.RootElement.TryGetProperty("aktiv", out var aktiv)
                   || aktiv.ValueKind != JsonValueKind.False;
        }
        catch
        {
            // Die Datei ist der Schalter: im Zweifel ist er eingeschaltet.
            return true;
        }
    }

    public static void Einschalten(string? pfad = null)
    {
        pfad ??= StandardPfad;
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad, JsonSerializer.Serialize(new
        {
            aktiv = true,
            geaendert = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            hinweis = "Kundendaten erreichen die KI nur als Platzhalter (K-17, [E-Mail K-17] …); alle übrigen Daten bleiben vollständig. Datei löschen = aus.",
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Deleting the file is the only way to switch off. A file that is already missing is left
    /// alone.
    /// </summary>
    public static void Ausschalten(string? pfad = null)
    {
        pfad ??= StandardPfad;
        if (File.Exists(pfad))
            File.Delete(pfad);
    }
}
