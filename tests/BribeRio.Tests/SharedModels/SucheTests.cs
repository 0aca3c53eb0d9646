/*
 * Tests search-term splitting and number detection, matching a built document index with every
 * term required, the merged highlight ranges of a match, and token matching for invoice search.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Suche;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class SucheTests
{
    [Fact]
    public void SuchBegriffe_Zerlege_PhrasenUndDoppelteNormformen()
    {
        // The quoted phrase keeps its double space, and the second "haus" differs only in case, so
        // it is dropped. The number form keeps only lowercase letters and digits and stays empty
        // for terms without a digit.
        var begriffe = SuchBegriffe.Zerlege("Haus \"Am  Markt 3\" haus RE-4711 x");

        Assert.Equal(new[] { "Haus", "Am  Markt 3", "RE-4711", "x" }, begriffe.Select(b => b.Roh));
        Assert.Equal(new[] { "", "ammarkt3", "re4711", "" }, begriffe.Select(b => b.Nummernform));
    }

    [Fact]
    public void SuchBegriffe_AlsNummer_NurMitGenugZiffern()
    {
        // A short prefix with eight digits becomes a number form; a full word before the same
        // digits, four digits alone, or a quoted input do not.
        Assert.Equal("re20240815", SuchBegriffe.AlsNummer("RE 2024 0815")!.Nummernform);
        Assert.Null(SuchBegriffe.AlsNummer("Rechnung 2024 0815"));
        Assert.Null(SuchBegriffe.AlsNummer("12 34"));
        Assert.Null(SuchBegriffe.AlsNummer("\"RE 2024 0815\""));
    }

    [Fact]
    public void BelegSuche_JederBegriffMussTreffen_FundstelleMitZusammengefasstenMarkierungen()
    {
        var beleg = new Dokument { Nr = 4711, KundeNachname = "Mustermann", Positionen = new() { new DokumentPositionSnapshot { Bezeichnung = "Hausmeister im Haus" } } };
        // The index is built once from the document and then queried several times.
        var index = BelegSuchIndex.Baue(new BelegSuchQuelle(beleg));

        // "haus" is found in the position text and "muster" inside the customer surname, so both
        // areas are reported as flags.
        Assert.True(BelegSuche.Passt(index, BelegSuchAnfrage.Aus("haus muster"), out var bereiche));
        Assert.Equal(BelegFundBereiche.Kunde | BelegFundBereiche.Position, bereiche);
        // Every term must match somewhere, and "meier" matches nowhere.
        Assert.False(BelegSuche.Passt(index, BelegSuchAnfrage.Aus("haus meier"), out _));

        // "smei" lies inside "Hausmeister", so only the first position's description is a find.
        var stelle = Assert.Single(BelegSuche.Fundstellen(index, BelegSuchAnfrage.Aus("haus smei")));
        Assert.Equal((BelegSuchFeld.PosBezeichnung, 1), (stelle.Feld, stelle.PositionNr));
        // "Haus" (0–4) and "smei" (3–7) overlap and merge into one mark (0, 7); the second "Haus"
        // at offset 15 stays separate.
        Assert.Equal(new[] { (0, 7), (15, 4) }, stelle.Markierungen.Select(b => (b.Start, b.Laenge)));
    }

    [Fact]
    public void RechnungSucheMatcher_JederBegriffIrgendwo()
    {
        // The quoted phrase becomes one token; case is ignored, each token may hit a different
        // value, and null values are skipped.
        var tokens = RechnungSucheMatcher.Tokenize("mueller \"Am Markt\"");
        Assert.True(RechnungSucheMatcher.AllTokensMatch(tokens, ["Baeckerei MUELLER", null, "Am Markt 3"]));
        // The phrase "Am Markt" is missing, so one matching token is not enough.
        Assert.False(RechnungSucheMatcher.AllTokensMatch(tokens, ["Baeckerei Mueller"]));
        // Without any text nothing can match.
        Assert.False(RechnungSucheMatcher.AllTokensMatch(tokens, [null, ""]));
    }
}
