using BribeRio.SharedModels.Ki;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Ort und Kennung des mitgelieferten MCP-Servers BribeRio für Claude.
///
/// Das Paket liegt je Anwender unter LocalAppData, der Server eines Store-
/// Programms (MSIX) aber im Programmordner.
/// </summary>
public static class McpPaketOrte
{
    public const string ExeName = "BribeRio.Mcp.exe";
    public const string DllName = "BribeRio.Mcp.dll";

    /// <summary>Kennung des Pakets; hält den Ordner von anderen Programmen frei.</summary>
    public const string MarkerName = "mcp-paket.json";

    /// <summary>Name des Servers in der Claude-Desktop-Konfiguration.</summary>
    public const string ServerSchluessel = "briberio";

    /// <summary>Unterste einwandfreie Fassung.</summary>
    public const string MindestVersion = "0.3.0";

    /// <summary>
    /// The same folder name is used for both the per-user folder and the installation folder.
    /// </summary>
    public const string PaketOrdnerName = "Mcp";

    /// <summary>Standardordner je Anwender.</summary>
    public static string StandardOrdner => Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", PaketOrdnerName);

    /// <summary>Mitgelieferter Server neben der Desktop-App (C:\\Program Files\\BribeRio\\Mcp).</summary>
    public static string ImPaket(string installOrdner) => Path.Combine(installOrdner, PaketOrdnerName);

    /// <summary>
    /// Callers must pass the actual package folder. Nothing checks that the file exists.
    /// </summary>
    public static string Exe(string ordner) => Path.Combine(ordner, ExeName);

    public static string Marker(string ordner) => Path.Combine(ordner, MarkerName);
}
