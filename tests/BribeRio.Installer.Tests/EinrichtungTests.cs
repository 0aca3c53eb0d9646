/*
 * Feeds fixed fake sources into the pre-setup system check and compares which check points come
 * out at which level, together with the texts and the headline built from them. It also checks how
 * an exit code of the SQL Server Express setup is turned into a result and how that setup's
 * command line is built.
 */
using BribeRio.Installer.Services;
using Xunit;

namespace BribeRio.Installer.Tests;

// the check before setup and the SQL Server Express setup (jobs 2, 4)
public class EinrichtungTests
{
    /// <summary>
    /// 1,048,576 bytes.
    /// </summary>
    private const long MB = 1024 * 1024;
    /// <summary>
    /// Root of the temp path's drive; both fake paths lie on it.
    /// </summary>
    private static readonly string Ziel = Path.GetPathRoot(Path.GetTempPath())!;

    /// <summary>
    /// Only free space, the count of running instances, restart reasons and server reachability
    /// vary; the OS, 8192 MB of memory and the user situation stay fixed.
    /// </summary>
    private static SystemPruefQuellen Quellen(long? frei, int laufend, string[] neustart, bool erreichbar) => new()
    {
        System = () => new SystemAngaben("Windows", new Version(10, 0), true),
        Pfade = () => [Path.GetTempPath(), Path.Combine(Path.GetTempPath(), "x")],
        FreiBytes = _ => frei,
        ArbeitsspeicherBytes = () => 8192 * MB,
        NeustartGruende = () => neustart,
        Server = [new ServerProbe("Update", "https://feed.example/updates/")],
        Erreichbar = (_, _) => Task.FromResult(erreichbar),
        LaufendeBribeRio = () => laufend,
        Lage = () => new InstallerBenutzerLage(true, @"PC\anna", @"PC\anna", null),
    };

    private static async Task<IReadOnlyList<PruefPunktAnzeige>> Pruefen(SystemPruefQuellen quellen, long benoetigt)
        => SystemVorpruefung.Punkte(await SystemVorpruefung.LesenAsync(quellen, CancellationToken.None), Ziel, benoetigt);

    [Fact]
    public async Task Vorpruefung_laufendes_BribeRio_und_zu_wenig_Platz_blockieren_Neustart_und_Server_sind_Hinweise()
    {
        // 100 MB free against the full download size, one running instance, one restart reason and
        // an unreachable server.
        var punkte = await Pruefen(Quellen(100 * MB, 1, ["Windows Update"], false), UmfangAngaben.Komplett.DownloadMb * MB);
        // one drive point although two paths lie on it
        Assert.Equal(
            [(PruefArt.Laufend, PruefStufe.Blocker), (PruefArt.Speicherplatz, PruefStufe.Blocker), (PruefArt.Arbeitsspeicher, PruefStufe.Ok),
             (PruefArt.Neustart, PruefStufe.Hinweis), (PruefArt.Server, PruefStufe.Hinweis), (PruefArt.Benutzer, PruefStufe.Ok)],
            punkte.Select(p => (p.Art, p.Stufe)));
        Assert.DoesNotContain(punkte, p => p.Titel.StartsWith('‹') || p.Text.StartsWith('‹'));
        Assert.Equal("Windows Update", punkte.Single(p => p.Art == PruefArt.Neustart).Text);
        // With a blocker present the headline begins "Systemprüfung: so kann".
        Assert.StartsWith("Systemprüfung: so kann", SystemVorpruefung.Kopf(punkte));

        var frei = await Pruefen(Quellen(500 * MB, 0, [], true), UmfangAngaben.Komplett.DownloadMb * MB);
        Assert.All(frei, p => Assert.Equal(PruefStufe.Ok, p.Stufe));
        Assert.Equal("Systemprüfung: alles bereit", SystemVorpruefung.Kopf(frei));
        // Zero bytes needed and one restart reason give the headline for hints only.
        Assert.Equal("Systemprüfung: bereit, mit Hinweisen", SystemVorpruefung.Kopf(await Pruefen(Quellen(500 * MB, 0, ["x"], true), 0)));
    }

    [Theory]
    [InlineData(115L, 115, PruefStufe.Ok)]       // exactly the download size is enough
    [InlineData(null, 420, PruefStufe.Ok)]       // unknown free space is not zero
    public async Task Vorpruefung_Platz_auf_dem_Ziel(long? freiMb, int benoetigtMb, PruefStufe stufe)
    {
        // For the null row, null * MB stays null (lifted arithmetic), so FreiBytes really returns
        // null rather than zero.
        var punkte = await Pruefen(Quellen(freiMb * MB, 0, [], true), benoetigtMb * MB);
        Assert.Equal(stufe, punkte.Single(p => p.Art == PruefArt.Speicherplatz).Stufe);
    }

    [Theory]
    [InlineData(0, true, false)]
    [InlineData(3010, true, true)]
    [InlineData(1618, false, false)]
    public void SqlSetup_Exitcode(int code, bool ok, bool neustart)
    {
        var erg = SqlExpressSetup.Ergebnis("SQL Server Express (Setup)", code);
        // Only a success reports a data source; 3010 counts as success with restart, 1618 as
        // failure.
        Assert.Equal((ok, neustart, ok ? @".\SQLEXPRESS01" : null), (erg.Ok, erg.NeustartNoetig, erg.DataSource));
        // a failure's message carries the code, so the error card reads it
        if (!ok) Assert.Equal(code, FehlerDeutung.ExitCodeAusText(erg.Meldung));
    }

    [Fact]
    public void SqlSetup_Argumente()
    {
        // Each account becomes its own quoted entry after /SQLSYSADMINACCOUNTS=, separated by a
        // single space.
        Assert.Equal(@"/Q /ACTION=Install /FEATURES=SQLENGINE /INSTANCENAME=SQLEXPRESS01 /IACCEPTSQLSERVERLICENSETERMS "
                     + @"/UPDATEENABLED=False /SQLSYSADMINACCOUNTS=""PC\admin"" ""PC\anna""",
            SqlExpressSetup.SetupArgumente([@"PC\admin", @"PC\anna"]));
    }
}
