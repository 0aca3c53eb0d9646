namespace BribeRio.SharedModels;

/// <summary>
/// Das Angebot des Update-Dienstes (version.json): die Desktop-Fassung mit Adresse und Prüfsumme sowie die
/// Pakete BribeRio Schnittstelle und BribeRio für Claude (MCP).
/// </summary>
public sealed class VersionDesktopModel
{
    public string Version { get; set; } = "";
    public string? Url { get; set; }
    public string? Sha256 { get; set; }

    public string? SchnittstelleVersion { get; set; }
    public string? SchnittstelleUrl { get; set; }
    public string? SchnittstelleSha256 { get; set; }

    public string McpVersion { get; set; }
    public string McpUrl { get; set; }
    public string McpSha256 { get; set; }
    public string? McpMinAppVersion { get; set; }
}
