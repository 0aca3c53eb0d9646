using System.Security.Cryptography;
using BribeRio.Installer.Services;
using BribeRio.SharedModels;
using Xunit;

namespace BribeRio.Installer.Tests;

/// <summary>Applying an app update that BribeRio.exe started (job 12): target, checksum, package clean-up, restart.</summary>
public sealed class AppUpdateApplyTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(_ordner, true);

    private AppUpdateApplyService Dienst(List<string> gestartet, VersionDesktopModel? feed = null, bool sitzungsbenutzer = true)
        => new(() => [], exe => { gestartet.Add(exe); return true; }, (_, _) => { },
            erwartetesZiel: Path.Combine(_ordner, "App"), feedLaden: _ => Task.FromResult(feed),
            arbeitsWurzel: Path.Combine(_ordner, "Arbeit"),
            lage: () => new InstallerBenutzerLage(sitzungsbenutzer, "SYSTEM", "anna", "S-1"), loeschbareOrdner: [_ordner]);

    [Fact]
    public async Task Fremdes_Ziel_aendert_nichts_und_startet_nicht()
    {
        var gestartet = new List<string>();
        var e = await Dienst(gestartet).ApplyAsync(new AppUpdateArguments(1, Path.Combine(_ordner, "Anders"), "x.zip", null, null), null);
        Assert.False(e.Ok);
        Assert.False(e.NeuGestartet);
        Assert.NotNull(e.Hinweis);
        Assert.Empty(gestartet);
    }

    [Fact]
    public async Task Feed_Pruefsumme_schlaegt_Argument_kein_Austausch_aber_Neustart()
    {
        var zip = Path.Combine(_ordner, "BribeRio_3.20.zip");
        File.WriteAllBytes(zip, [1, 2, 3]);
        var echt = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        var gestartet = new List<string>();
        var ziel = Path.Combine(_ordner, "App");
        var e = await Dienst(gestartet, new VersionDesktopModel { Sha256 = new string('0', 64) })
            .ApplyAsync(new AppUpdateArguments(1, ziel + "/", zip, echt, null), null);
        Assert.False(e.Ok);
        Assert.Contains("SHA-256", e.Meldung);
        Assert.Equal([Path.Combine(ziel, AppUpdateApplyService.ExeName)], gestartet);
        Assert.True(e.NeuGestartet);
        Assert.True(File.Exists(zip));
        Assert.Empty(Directory.GetDirectories(Path.Combine(_ordner, "Arbeit")));
    }

    [Fact]
    public async Task Fremder_Benutzer_kein_Neustart_sondern_Hinweis()
    {
        var gestartet = new List<string>();
        var e = await Dienst(gestartet, sitzungsbenutzer: false)
            .ApplyAsync(new AppUpdateArguments(1, Path.Combine(_ordner, "App"), Path.Combine(_ordner, "fehlt.zip"), null, null), null);
        Assert.False(e.Ok);
        Assert.Contains("fehlt", e.Meldung);
        Assert.Empty(gestartet);
        Assert.Equal(AppUpdateApplyService.SelbstStartenHinweis(new InstallerBenutzerLage(false, "SYSTEM", "anna", "S-1")), e.Hinweis);
    }

    [Fact]
    public void Erwartete_Pruefsumme_Feed_vor_Argument()
    {
        Assert.Equal(("abc", PruefsummenQuelle.Feed), AppUpdateApplyService.ErwartetePruefsumme(new VersionDesktopModel { Sha256 = " abc " }, "def"));
        Assert.Equal(("def", PruefsummenQuelle.Argument), AppUpdateApplyService.ErwartetePruefsumme(new VersionDesktopModel { Sha256 = " " }, " def"));
        Assert.Equal((null, PruefsummenQuelle.Keine), AppUpdateApplyService.ErwartetePruefsumme(null, ""));
    }

    [Fact]
    public void Paketpruefung_mit_bekannter_und_eigener_Pruefsumme()
    {
        var zip = Path.Combine(_ordner, "BribeRio_1.zip");
        File.WriteAllBytes(zip, [7]);
        var echt = Convert.ToHexString(SHA256.HashData(new byte[] { 7 }));
        Assert.Null(AppUpdateApplyService.PaketFehler(zip, echt.ToLowerInvariant(), " " + echt + " "));
        Assert.Contains("SHA-256", AppUpdateApplyService.PaketFehler(zip, echt, "00"));
        Assert.Null(AppUpdateApplyService.PaketFehler(zip, echt, null)); // file itself checked
        Assert.Contains("SHA-256", AppUpdateApplyService.PaketFehler(zip, "00", null));
        Assert.Null(AppUpdateApplyService.PaketFehler(zip, null, "00")); // no expected value: passed unchecked
        Assert.Contains("fehlt", AppUpdateApplyService.PaketFehler(Path.Combine(_ordner, "nein.zip"), echt, echt));
    }

    [Theory]
    [InlineData("App/", "App", true)]
    [InlineData("App/../App", "App", true)]
    [InlineData("App/Unter", "App", false)]
    [InlineData(" ", "App", false)]
    public void Ziel_muss_genau_der_Installationsordner_sein(string ziel, string ordner, bool passt)
        => Assert.Equal(passt, AppUpdateApplyService.IstZiel(ziel.Trim().Length == 0 ? ziel : Path.Combine(_ordner, ziel), Path.Combine(_ordner, ordner)));

    [Theory]
    [InlineData("BribeRio_3.20.zip", "", true)]
    [InlineData("briberio_3.20-beta.ZIP", "", true)]
    [InlineData("Fremd.zip", "", false)]
    [InlineData("BribeRio_3 20.zip", "", false)]
    [InlineData("BribeRio_3.20.zip", "Unter", false)]
    [InlineData("BribeRio_3.20.zip", "Link", false)]
    public void Paket_wird_nur_aus_einer_Update_Ablage_geloescht(string name, string unter, bool darf)
        => Assert.Equal(darf, AppUpdateApplyService.DarfPaketLoeschen(Path.Combine(_ordner, unter, name),
            [" ", _ordner, Path.Combine(_ordner, "Link")], // "Unter" is no allowed folder; "Link" is allowed but a link
            p => Path.GetFileName(p) == "Link"));
}
