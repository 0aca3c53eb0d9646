/*
 * Tests for the stock helpers: the stock traffic light, validation of manual corrections, rounding
 * of document quantities to stock units, the shortage check across storage places, the booking
 * state of a document chain, and the default booking for a final invoice.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Belegkette;
using BribeRio.SharedModels.Lager.Reservierung;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class LagerTests
{
    /// <summary>
    /// With a minimum of 10, the warning band ends at 12 (20 % above), so 12 is Warnung and 13 is
    /// Ok. A stock of 9 is Kritisch and 0 is NichtVerfuegbar. With a minimum of 0, a stock of 5
    /// counts as Ok.
    /// </summary>
    [Theory]
    [InlineData(0, 10, LagerAmpelStatus.NichtVerfuegbar)]
    [InlineData(5, 0, LagerAmpelStatus.Ok)]
    [InlineData(9, 10, LagerAmpelStatus.Kritisch)]
    [InlineData(12, 10, LagerAmpelStatus.Warnung)]
    [InlineData(13, 10, LagerAmpelStatus.Ok)]
    public void LagerAmpelClassifier_Classify_ZwanzigProzentUeberDemMindestbestand(int bestand, int mindestbestand, LagerAmpelStatus ampel) =>
        Assert.Equal(ampel, LagerAmpelClassifier.Classify(bestand, mindestbestand));

    [Fact]
    public void LagerKorrekturValidator_Pruefe_ErsterFehlerEntscheidet()
    {
        // Going from 10 to 7 gives Differenz -3. The note is trimmed and prefixed with the
        // bracketed type label. Because the third argument, 8, exceeds the new stock of 7, the
        // result is flagged as turning the available quantity negative.
        var gueltig = LagerKorrekturValidator.Pruefe(10, 7, 8, "  Bruch im Regal ", LagerKorrekturTyp.Beschaedigung);
        Assert.Equal((true, -3, "[Beschädigung] Bruch im Regal", true), (gueltig.IstGueltig, gueltig.Differenz, gueltig.Notiz, gueltig.WirdVerfuegbarNegativ));

        // Each failing call checks the message of the first rule hit: a negative new stock is
        // reported before the missing reason.
        Assert.Equal("Bestand darf nicht negativ sein.", LagerKorrekturValidator.Pruefe(10, -1, 0, "", LagerKorrekturTyp.Sonstige).Fehler);
        Assert.Equal("Bitte einen Grund für die Korrektur angeben.", LagerKorrekturValidator.Pruefe(10, 10, 0, " ", LagerKorrekturTyp.Sonstige).Fehler);
        // An unchanged stock of 10 with type Inventurdifferenz is rejected even though a reason is
        // given.
        Assert.False(LagerKorrekturValidator.Pruefe(10, 10, 0, "Zaehlung", LagerKorrekturTyp.Inventurdifferenz).IstGueltig);
    }

    [Fact]
    public void LagerMengenRegel_BelegmengeKaufmaennischGerundet()
    {
        // Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3, while 2.49 drops
        // to 2.
        Assert.Equal((3, -3, 2), (LagerMengenRegel.ZuLagerMenge(2.5m), LagerMengenRegel.ZuLagerMenge(-2.5m), LagerMengenRegel.ZuLagerMenge(2.49m)));
        Assert.True(LagerMengenRegel.HatBruchteil(1.5m));
        // Trailing zeros are not a fraction; only a nonzero remainder is.
        Assert.False(LagerMengenRegel.HatBruchteil(2.000m));
    }

    [Fact]
    public void BestandsPruefungHelper_PruefeUnterdeckung_NegativePlaetzeZaehlenNull()
    {
        // The middle place has nothing in stock but 3 reserved, which would give -3 available. Per
        // the test name it counts as 0, so the places together offer 5 + 0 + 2 = 7.
        Lagerbestand[] plaetze = [new() { BestandMenge = 5 }, new() { ReserviertMenge = 3 }, new() { BestandMenge = 2 }];

        // A need of 7 is covered and yields null. A need of 8 yields a shortfall carrying the
        // needed 8 and the available 7.
        Assert.Null(BestandsPruefungHelper.PruefeUnterdeckung(1, 7, plaetze));
        var fehl = BestandsPruefungHelper.PruefeUnterdeckung(1, 8, plaetze);
        Assert.Equal((8, 7), (fehl.Benoetigt, fehl.Verfuegbar));
    }

    [Fact]
    public void BelegketteLagerRegel_Bestimme_BelegbuchungDesJournalsGiltAlsGebucht()
    {
        // Each journal row has movement type 5, an outflow equal to its target line (-2 and -5),
        // and a reference to invoice 42. The test expects this to count as fully booked with no
        // reasons listed.
        var fakten = new BelegketteLagerFakten
        {
            Rechnung = new BelegketteRechnung(42, new DateTime(2026, 8, 3), null, null, -1),
            SollZeilen = [new VerkaufsBuchungsZeile(1, 2, "a"), new VerkaufsBuchungsZeile(3, 5, "b")],
            Journal = [new() { ProduktId = 1, BewegungTyp = 5, MengeDelta = -2, Referenz = "Rechnung 42" }, new() { ProduktId = 3, BewegungTyp = 5, MengeDelta = -5, Referenz = "Rechnung 42" }],
        };

        var stand = BelegketteLagerRegel.Bestimme(fakten);

        Assert.Equal((BelegketteLagerart.Gebucht, 0), (stand.Art, stand.Gruende.Count));
    }

    [Fact]
    public void SchlussrechnungLagerbuchung_Vorgabe_BuchenGibtDieZeilenMit()
    {
        VerkaufsBuchungsZeile[] zeilen = [new VerkaufsBuchungsZeile(7, 3, "p1")];

        // Buchen passes the given lines through unchanged, while Storno yields an empty line list
        // for the same input.
        Assert.Equal(zeilen, SchlussrechnungLagerbuchung.Vorgabe(12, VerkaufsBuchungsModus.Buchen, zeilen).Zeilen);
        Assert.Empty(SchlussrechnungLagerbuchung.Vorgabe(12, VerkaufsBuchungsModus.Storno, zeilen).Zeilen);
    }
}
