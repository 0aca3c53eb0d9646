/*
 * Pins down the numbering-range rules of NummernkreisRegel. Ranges built with Kreis are checked
 * for which document kinds share one number space, which kinds a range lists, and how the next
 * number and a starting placeholder follow from the start number. Every call is static, so the
 * tests share no state and can run in any order.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class NummernkreisTests
{
    /// <summary>
    /// The two remaining string arguments are always empty, so a test can vary only the prefix, the
    /// date part and the kind.
    /// </summary>
    private static Nummernkreis Kreis(string praefix, string datum, DokumentArt art) => new(praefix, datum, "", "", art);

    [Fact]
    public void NummernkreisRegel_Raumschluessel_RechnungsartenOhnePraefixTeilenEinenRaum()
    {
        // A credit note with no prefix and a blank date part gets the shared invoice key, so
        // whitespace-only date text counts as no date part.
        Assert.Equal("RECHNUNG#KEINE", NummernkreisRegel.Raumschluessel(Kreis("", " ", DokumentArt.Gutschrift)));
        // "Keine" as the date part counts the same as an empty one, so invoice and cancellation
        // invoice still share their numbers.
        Assert.True(NummernkreisRegel.TeilenNummern(Kreis("", "Keine", DokumentArt.Rechnung), Kreis("", "", DokumentArt.Stornorechnung)));
        // A real date part ("JJJJ") on one side against none on the other keeps the two kinds
        // apart.
        Assert.False(NummernkreisRegel.TeilenNummern(Kreis("", "JJJJ", DokumentArt.Rechnung), Kreis("", "", DokumentArt.Gutschrift)));
        // A delivery note without a prefix gets no key at all, unlike the invoice kinds.
        Assert.Null(NummernkreisRegel.Raumschluessel(Kreis("", "", DokumentArt.Lieferschein)));
        // The prefix is compared after trimming and without regard to case, and so is the date
        // part: " ls- "/"jjjj" equals "LS-"/"JJJJ".
        Assert.True(NummernkreisRegel.TeilenNummern(Kreis(" ls- ", "jjjj", DokumentArt.Lieferschein), Kreis("LS-", "JJJJ", DokumentArt.Packliste)));
    }

    [Fact]
    public void NummernkreisRegel_Belegtypen_EigeneArtZuerstDannDerGleicheRaum()
    {
        Nummernkreis[] kreise = [Kreis("", "", DokumentArt.Rechnung), Kreis("", "", DokumentArt.Gutschrift), Kreis("AN", "", DokumentArt.Angebot), Kreis("", "", DokumentArt.Abschlagsrechnung)];

        // The requested kind comes first, then every other kind with the same key in list order;
        // the offer with prefix "AN" has a different key and is left out.
        Assert.Equal(new[] { "Rechnung", "Gutschrift", "Abschlagsrechnung" }, NummernkreisRegel.Belegtypen(kreise, DokumentArt.Rechnung));
        // A kind with no configured range still yields its own name as the only entry.
        Assert.Equal(new[] { "Lieferschein" }, NummernkreisRegel.Belegtypen(kreise, DokumentArt.Lieferschein));
    }

    [Fact]
    public void NummernkreisRegel_NaechsteNr_MindestensDieStartnummer()
    {
        // The result is the larger of last + 1 and the start: 5 + 1 = 6 gives way to 100, 150 + 1
        // = 151 wins, and no last number gives the start 1.
        Assert.Equal(100, NummernkreisRegel.NaechsteNr(5, 100));
        Assert.Equal(151, NummernkreisRegel.NaechsteNr(150, 100));
        Assert.Equal(1, NummernkreisRegel.NaechsteNr(null, 1));
    }

    [Fact]
    public void NummernkreisRegel_LetzterOderStart_PlatzhalterVorDerStartnummer()
    {
        var letzter = new Dokument { Nr = 40 };
        // Last number 40 lies below start 100, so a placeholder with number 99 (start − 1) and the
        // requested kind is returned, and the next number is then exactly 100.
        var platzhalter = NummernkreisRegel.LetzterOderStart(letzter, 100, DokumentArt.Rechnung);

        Assert.Equal((99, "Rechnung"), (platzhalter!.Nr, platzhalter.DokumentTyp));
        // With an exclusive upper bound equal to the start number, the real last document is
        // returned unchanged instead of a placeholder.
        Assert.Same(letzter, NummernkreisRegel.LetzterOderStart(letzter, 100, DokumentArt.Rechnung, maxNrExklusiv: 100));
        // With start 41, the last number 40 already sits directly before the start, so the real
        // document is returned as it is.
        Assert.Same(letzter, NummernkreisRegel.LetzterOderStart(letzter, 41, DokumentArt.Rechnung));
    }
}
