using System.Text.Json;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Der Freigabe-Schalter: <c>%LOCALAPPDATA%\BribeRio\claude-steuerung.json</c>.
/// Fehlt die Datei, ist die Steuerung AUS (fail-safe).
/// </summary>
public static class SteuerungsFreigabe
{
    public const string AbgeschaltetMeldung =
        "Die Claude-Steuerung ist in BribeRio nicht freigegeben. "
        + "Freigeben in BribeRio unter Einstellungen → „BribeRio AI (MCP)“ → „Claude darf BribeRio steuern“ "
        + "(oder mit „einrichten-mcp.ps1“; legt %LOCALAPPDATA%\\BribeRio\\claude-steuerung.json an).";

    /// <summary>Die echte Datei auf diesem Arbeitsplatz.</summary>
    public static string StandardPfad =>
        Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "claude-steuerung.json");

    /// <summary>Aktiv ist die Steuerung NUR bei einer Datei mit <c>"aktiv": true</c> – jedes andere Ergebnis ist aus.</summary>
    public static bool IstAktiv(string? pfad = null)
    {
        try
        {
            var datei = pfad ?? StandardPfad;
            if (!File.Exists(datei)) return false;

            using var dokument = JsonDocument.Parse(File.ReadAllText(datei));
            // Only the JSON literal true counts. "true" as a string, 1, or a missing key all mean
            // off.
            return dokument.RootElement.ValueKind == JsonValueKind.Object
                   && dokument.RootElement.TryGetProperty("aktiv", out var aktiv)
                   && aktiv.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // Any exception, including an unreadable or locked file, counts as off.
            return false; // kaputte Datei = aus
        }
    }

    /// <summary>Schaltet die Steuerung ein (Datei anlegen).</summary>
    public static void Einschalten(string? pfad = null)
    {
        var datei = pfad ?? StandardPfad;
        // pfad must contain a directory part. A missing directory is created.
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        // This overwrites an existing file. IstAktiv reads back only "aktiv"; it never reads
        // freigegebenAm or hinweis.
        File.WriteAllText(datei, JsonSerializer.Serialize(
            new
            {
                aktiv = true,
                freigegebenAm = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                hinweis = "Claude darf BribeRio steuern (Masken öffnen, speichern nur mit Freigabe des Menschen). Datei löschen = abschalten."
            },
            new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Schaltet die Steuerung aus (Datei löschen).</summary>
    public static void Ausschalten(string? pfad = null)
    {
        var datei = pfad ?? StandardPfad;
        // A file that is already missing is no error.
        if (File.Exists(datei)) File.Delete(datei);
    }
}
