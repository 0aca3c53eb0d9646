namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Feste Orte und Namen des BribeRio-für-Claude-Pakets. Installiert wird nach LocalAppData
/// des Anwenderkontos.
/// </summary>
public static class McpPaketOrte
{
    public const string ExeName = "BribeRio.Mcp.exe";

    public const string DllName = "BribeRio.Mcp.dll";

    public const string MarkerName = "mcp-paket.json";

    /// <summary>
    /// Schlüssel des Servers in der Claude-Konfiguration.
    /// </summary>
    public const string ServerSchluessel = "briberio";

    /// <summary>
    /// Unterste angebotsfähige Paketfassung.
    /// </summary>
    public const string MindestVersion = "0.3.0";

    public static string StandardOrdner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BribeRio",
        "Mcp");

    /// <summary>
    /// The exe path is absolute only when the folder is absolute; the default folder under
    /// LocalAppData always is.
    /// </summary>
    public static string Exe(string ordner) => Path.Combine(ordner, ExeName);

    public static string Marker(string ordner) => Path.Combine(ordner, MarkerName);
}
