/*
 * Checks the management texts for repair and for an earlier version in English. It also checks
 * which SQL instance from a saved data source the uninstall offers, given the machine name and an
 * installed-check delegate.
 */
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using Xunit;

namespace BribeRio.Installer.Tests;

// management: repair question, earlier version from the storage, SQL instance offered for uninstall (jobs 11, 17)
public class VerwaltungTests
{
    /// <summary>
    /// English language object, so the expected texts are English.
    /// </summary>
    private static readonly InstallerSprache En = new() { Sprache = "en" };

    [Fact]
    public void Reparatur_fragt_nach_dem_Ersatz_nur_bei_anderer_bekannter_Fassung()
    {
        var ersatz = new VerwaltungsRegeln.ReparaturQuelle("f.zip", "abc", "3.19", false);
        // Title, text and button; the "x is installed; y will be installed" line appears only when
        // a different installed version is known.
        Assert.Equal(("Repair BribeRio", "3.18 is installed; 3.19 will be installed.\n\nBribeRio 3.19 is installed again. Your data is kept.", "Repair"),
            VerwaltungsRegeln.ReparaturFrage(ersatz, "3.18", En));
        // A blank installed version drops that line.
        Assert.Equal("BribeRio 3.19 is installed again. Your data is kept.", VerwaltungsRegeln.ReparaturFrage(ersatz, " ", En).Text);
        Assert.Equal("BribeRio 3.19 is installed again. Your data is kept.", VerwaltungsRegeln.ReparaturFrage(ersatz with { IstInstallierteFassung = true }, "3.18", En).Text);
    }

    [Fact]
    public void Fruehere_Fassung_nur_mit_gueltiger_Versionsnummer_aus_der_Ablage()
    {
        Assert.Equal(new VerwaltungsRegeln.ReparaturQuelle(VerwaltungsRegeln.PaketAblage + "BribeRio_3.17.2.zip", null, "3.17.2", false),
            VerwaltungsRegeln.FruehereQuelle(" 3.17.2 "));
        // A version with path characters gives no source.
        Assert.Null(VerwaltungsRegeln.FruehereQuelle("../3.17"));
        // An empty installed version shows as a dash in the question.
        Assert.Equal(("Install an earlier version", "Install version 3.17 instead of the installed —?", "Install 3.17"),
            VerwaltungsRegeln.FruehereVersionFrage("3.17", "", En));
    }

    [Theory]
    [InlineData(@".\BRIO", @".\BRIO")]
    [InlineData(@" localhost\BRIO ", @"localhost\BRIO")]
    [InlineData(".", null)]
    public void Deinstallation_bietet_nur_die_lokale_installierte_Instanz_der_Verbindung_an(string? datenquelle, string? angeboten)
        => Assert.Equal(angeboten, Deinstallation.EntfernbareSqlInstanz(datenquelle, "PC", n => n == "BRIO"));
}
