using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Mcp;

/// <summary>Zustand des MCP-Servers: Ordner, Installation, Versionen laut
/// Installation und Feed, Eintrag beim Client und Steuerung.</summary>
public sealed record McpStatus(
    string Ordner,
    bool Installiert,
    string? InstallierteVersion,
    string? FeedVersion,
    bool FeedBietetPaket,
    bool UpdateVerfuegbar,
    bool Eingetragen,
    bool ClaudeGefunden,
    bool SteuerungAktiv);

/// <summary>Der im Paket mitgelieferte MCP-Server — sein Ordner im Paket und
/// der Alias-Pfad seiner Programmdatei.</summary>
public sealed record McpImPaket(
    string Ordner,
    string AliasPfad)
{
    /// <summary>Der im Paket mitgelieferte Server, oder <c>null</c>, wenn das
    /// Programm nicht paketiert läuft.</summary>
    public static McpImPaket? Aktuell()
    {
        // Outside a package there is neither a packaged server folder nor an alias path, so
        // callers receive null and must treat the bundled server as absent.
        if (!Paketumgebung.IstPaketiert)
            return null;
        // The folder is derived from the running program's base directory. The executable is
        // addressed by its alias path rather than by a path inside that folder, so the two values
        // are computed independently.
        return new McpImPaket(McpPaketOrte.ImPaket(AppContext.BaseDirectory),
            Paketumgebung.Aliaspfad("BribeRio.Mcp.exe"));
    }
}

/// <summary>Ergebnis eines Einrichtungsvorgangs am Client-Eintrag.</summary>
/// <param name="ClaudeNeuStarten">Der Vorgang hat einen Eintrag geschrieben, den
/// Claude Desktop nur beim Start einliest — Claude muss neu gestartet werden.</param>
/// <param name="Hinweise">Sachliche Begleitnotizen des Vorgangs; die
/// <see cref="Meldung"/> bleibt die Kurzfassung.</param>
/// <param name="Grund">Woran ein gescheiterter Vorgang lag (<see cref="McpGrund"/>).</param>
public sealed record McpEinrichtungsErgebnis(bool Erfolg, string Meldung,
    bool ClaudeNeuStarten = false, IReadOnlyList<string>? Hinweise = null,
    McpGrund Grund = McpGrund.Keiner)
{
    /// <summary>Die Hinweise als fester Bestand — leer, wo keine Notizen anfielen.</summary>
    public IReadOnlyList<string> AlleHinweise => Hinweise ?? [];
}
