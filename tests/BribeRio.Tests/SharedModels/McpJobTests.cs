/*
 * Works in a temporary folder made for each test instance and deleted in Dispose. It checks that
 * MCP settings are written into TOML and JSON configuration files. It also checks that a zipped
 * MCP package is installed only when its SHA-256 checksum matches.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BribeRio.SharedModels.Mcp;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public sealed class McpJobTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("briberio-mcp-").FullName;

    public void Dispose() => Directory.Delete(_ordner, true);

    [Fact]
    public void KonfigurationEintragen_TomlUndJson()
    {
        var exe = Path.Combine(_ordner, "BribeRio.Mcp.exe");
        var toml = Path.Combine(_ordner, "config.toml");
        var json = Path.Combine(Directory.CreateDirectory(Path.Combine(_ordner, ".cursor")).FullName, "mcp.json");
        // Deliberately invalid JSON, used to check that an unreadable file is reported and left
        // unchanged.
        File.WriteAllText(json, "{ kaputt");

        Assert.Equal(KiAusgang.Eingetragen, McpTomlKonfiguration.Eintragen(toml, exe).Ausgang);
        Assert.Equal(exe, McpTomlKonfiguration.PruefeDatei(toml).Befehl);
        // A second call finds the existing entry and writes nothing new.
        Assert.Equal(KiAusgang.BereitsEingetragen, McpTomlKonfiguration.Eintragen(toml, exe).Ausgang);
        // All three environment paths point at the temporary folder.
        var einrichtung = new KiProgrammeEinrichtung(new KiUmgebung(_ordner, _ordner, _ordner));
        Assert.Equal((KiAusgang.Unlesbar, "{ kaputt"), (einrichtung.Eintragen(KiProgrammKatalog.Finde(KiProgrammKatalog.CursorId)!, exe).Ausgang, File.ReadAllText(json)));
    }

    [Fact]
    public void McpPaketInstallation_Installiere_NurMitPassenderPruefsumme()
    {
        var zip = Path.Combine(_ordner, "mcp.zip");
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "BribeRio.Mcp.exe", "BribeRio.Mcp.dll" })
                using (var schreiber = new StreamWriter(archiv.CreateEntry("paket/" + name).Open())) schreiber.Write(name);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        var ziel = Path.Combine(_ordner, "mcp");

        // A checksum that does not match the archive is refused, and the target folder is never
        // created.
        Assert.False(McpPaketInstallation.Installiere(zip, ziel, "0.4.0", new string('0', 64)).Erfolg);
        Assert.False(Directory.Exists(ziel));

        Assert.True(McpPaketInstallation.Installiere(zip, ziel, "0.4.0", sha).Erfolg);
        // The dll lands directly in the target, so the "paket/" folder is dropped; the installed
        // version can be read back from the folder.
        Assert.Equal(("BribeRio.Mcp.dll", "0.4.0"), (File.ReadAllText(Path.Combine(ziel, "BribeRio.Mcp.dll")), McpPaketStand.Lies(ziel)?.Version));
    }
}
