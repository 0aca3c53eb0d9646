/*
 * Checks how a feed entry for the MCP package is judged, when an installed package should update
 * itself, and editing of TOML text. Feed returns a valid entry by default, and each case changes
 * one field.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mcp;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class McpTests
{
    private static VersionDesktopModel Feed(string version = "0.4.0", string url = "https://updates-primary.example/updates/mcp.zip", string sha = "ab12", string? minApp = null) =>
        new() { McpVersion = version, McpUrl = url, McpSha256 = sha, McpMinAppVersion = minApp };

    [Fact]
    public void McpEinrichtung_PaketGrund_ErsterMangelZaehlt()
    {
        Assert.Equal(McpGrund.Keiner, McpEinrichtung.PaketGrund(Feed()));
        Assert.Equal(McpGrund.DienstNichtErreichbar, McpEinrichtung.PaketGrund(null));
        // With both url and version bad, the missing url is reported first.
        Assert.Equal(McpGrund.NichtAngeboten, McpEinrichtung.PaketGrund(Feed(version: "Unsinn", url: "")));
        Assert.Equal(McpGrund.FassungUnlesbar, McpEinrichtung.PaketGrund(Feed(version: "Unsinn")));
        // Version 0.2.9 counts as too old.
        Assert.Equal(McpGrund.ZuAlt, McpEinrichtung.PaketGrund(Feed(version: "0.2.9")));
        // A url on another host than the default is refused.
        Assert.Equal(McpGrund.FremdeQuelle, McpEinrichtung.PaketGrund(Feed(url: "https://anderswo.example/updates/mcp.zip")));
        // A checksum of only whitespace counts as missing.
        Assert.Equal(McpGrund.OhnePruefsumme, McpEinrichtung.PaketGrund(Feed(sha: " ")));
    }

    [Fact]
    public void McpEinrichtung_SollAutomatischAktualisieren_NurNeuerUndAppStandReicht()
    {
        var stand = new McpPaketStand("0.3.5", "ab12", "2025-01-01", null);

        // An update happens only when the feed is newer and the app version reaches the feed's
        // minimum; an equal app version is enough.
        Assert.True(McpEinrichtung.SollAutomatischAktualisieren(stand, Feed(minApp: "2.0.5"), "2.0.5"));
        Assert.False(McpEinrichtung.SollAutomatischAktualisieren(stand, Feed(minApp: "2.1.0"), "2.0.5"));
        // An equal version or no installed package never triggers an update.
        Assert.False(McpEinrichtung.SollAutomatischAktualisieren(stand, Feed(version: "0.3.5"), "9.0"));
        Assert.False(McpEinrichtung.SollAutomatischAktualisieren(null, Feed(), "9.0"));
    }

    [Fact]
    public void McpTomlKonfiguration_EintragenUndEntfernenLassenDenRestUnberuehrt()
    {
        const string alt = "model = \"o3\"\n\n[mcp_servers.andere]\ncommand = \"x\"\n";
        var exe = @"C:\Programme\BribeRio\briberio-mcp.exe";

        var neu = McpTomlKonfiguration.Ergaenze(alt, exe, new Dictionary<string, string> { ["BRIBERIO_MODUS"] = "lesen" });

        // The existing text stays as it was, and the new block is appended after it.
        Assert.StartsWith(alt, neu);
        Assert.Equal(new KiDateiBefund(true, true, true, exe), McpTomlKonfiguration.Pruefe(neu));
        // Adding again to text that already holds the entry changes nothing.
        Assert.Equal(neu, McpTomlKonfiguration.Ergaenze(neu, exe, new Dictionary<string, string> { ["BRIBERIO_MODUS"] = "lesen" }));
        // Removing restores exactly the original text and reports that an entry was there.
        Assert.Equal(alt, McpTomlKonfiguration.Entferne(neu, out var warEingetragen));
        Assert.True(warEingetragen);
    }
}
