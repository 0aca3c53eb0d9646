/*
 * Checks texts that depend on the shared interface language: how a check point reads aloud, and
 * the error from a connection that can't be saved after switching to English. Because the language
 * setting is shared, the class runs in a collection with parallel runs switched off.
 */
using BribeRio.Installer.Localization;
using BribeRio.Installer.Services;
using Xunit;

namespace BribeRio.Installer.Tests;

// one test switches the shared interface language, so the class runs alone, after the others
[CollectionDefinition(nameof(VerwaltungsAnzeigeTests), DisableParallelization = true)]
public class SprachwechselAllein;

// what the screens show after a language switch (jobs 10, 19)
[Collection(nameof(VerwaltungsAnzeigeTests))]
public class VerwaltungsAnzeigeTests
{
    /// <summary>
    /// The shared language instance that the test switches.
    /// </summary>
    private static readonly InstallerSprache Sprache = InstallerSprache.Instanz;

    [Fact]
    public async Task Pruefpunkt_dessen_Titel_ein_Satz_ist_wird_mit_einem_Punkt_vorgelesen()
    {
        // Only restart reasons are set; every other source keeps its default.
        var quellen = new SystemPruefQuellen { NeustartGruende = () => ["Windows Update"] };
        var punkte = SystemVorpruefung.Punkte(await SystemVorpruefung.LesenAsync(quellen, CancellationToken.None), "", 0);
        // ToString joins title and text with ". ".
        Assert.Equal("Windows wartet auf einen Neustart. Windows Update", punkte.Single(p => p.Art == PruefArt.Neustart).ToString());
    }

    [Fact]
    public async Task Verbindung_die_sich_nicht_speichern_laesst_meldet_sich_in_der_gewaehlten_Sprache()
    {
        try
        {
            // Switched to English here and set back to German in finally, so later tests see "de"
            // again.
            Sprache.Sprache = "en";
            // An empty connection string with data source "." cannot be saved.
            var (ok, fehler) = await LocalSqlVerbindungsWriter.SchreibenUndPruefenAsync("", ".");
            Assert.False(ok);
            Assert.StartsWith("The connection could not be saved: ", fehler);
        }
        finally { Sprache.Sprache = "de"; }
    }
}
