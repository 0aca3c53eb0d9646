/*
 * Tests for line, rounding and document-condition calculations: discount applied to rounded sums,
 * which price side wins, how many decimal places a unit price keeps, the tax breakdown of a
 * document, and the unit price of service snapshots.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Positionen;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class CalculationTests
{
    [Fact]
    public void BelegZeilenRechner_Berechne_RabattAufGerundeteSummen()
    {
        // 3 x 10,00 netto = 30,00; brutto 3 x 11,90 = 35,70; 10 % Rabatt -> 27,00 / 32,13.
        var z = BelegZeilenRechner.Berechne(3m, 10m, 0m, 10m, 19m, nettoPreise: true);

        // Tax 5.13 = 32.13 − 27.00. The discount amounts are 10 % of the undiscounted sums: 3.00
        // of 30.00 and 3.57 of 35.70.
        Assert.Equal((27.00m, 5.13m, 32.13m, 3.00m, 3.57m), (z.Netto, z.Ust, z.Brutto, z.RabattNetto, z.RabattBrutto));
    }

    [Fact]
    public void BelegZeilenRechner_Berechne_ErfasstePreisseiteGewinnt()
    {
        // Only the gross side is entered, so in net mode the net 100 = 119 / 1.19 is derived from
        // it.
        var ausBrutto = BelegZeilenRechner.Berechne(1m, 0m, 119m, 0m, 19m, nettoPreise: true);
        // Only the net side is entered, so in gross mode the gross 119 is derived from it.
        var bruttoModus = BelegZeilenRechner.Berechne(1m, 100m, 0m, 0m, 19m, nettoPreise: false);
        // Both sides are entered at 0 % in gross mode. The gross 70 wins, and 2 × 70 = 140 is both
        // net and gross.
        var steuerfrei = BelegZeilenRechner.Berechne(2m, 50m, 70m, 0m, 0m, nettoPreise: false);

        Assert.Equal((100m, 119m), (ausBrutto.Netto, ausBrutto.Brutto));
        Assert.Equal((100m, 119m), (bruttoModus.Netto, bruttoModus.Brutto));
        Assert.Equal((140m, 0m, 140m), (steuerfrei.Netto, steuerfrei.Ust, steuerfrei.Brutto));
    }

    [Fact]
    public void Preisgenauigkeit_RundeFuerZeile_WenigsteStellenMitGleichemZeilenbetrag()
    {
        // 1.2345 × 2 rounds to 2.47. 1.235 also gives 2.47, while 1.23 gives 2.46, so three places
        // are kept.
        Assert.Equal(1.235m, Preisgenauigkeit.RundeFuerZeile(1.2345m, 2m));
        // With quantity 0 every price gives the same line amount, so two places remain.
        Assert.Equal(1.23m, Preisgenauigkeit.RundeFuerZeile(1.2345m, 0m));
        // With quantity 1000 the expected value keeps four places, one fewer than the input.
        Assert.Equal(1.2345m, Preisgenauigkeit.RundeFuerZeile(1.23454m, 1000m));
        // Formatting groups thousands, keeps two decimals and drops the tail of 0.00004.
        Assert.Equal("1,234.50", Preisgenauigkeit.Formatiere(1234.50004m, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void BelegKonditionenAuswertung_Auswerten_OhneErgebnisAusDenPositionen()
    {
        Produkt[] positionen = [new() { SelectedAnzahl = 2m, VerkaufspreisNetto = 10m, VerkaufspreisBrutto = 11.90m, UmsatzsteuerProzent = 19m, PositionRabattProzent = 10m },
            VersandPositionBuilder.Erzeuge(5.95m, 19m, "DHL Paket")];

        // In gross mode the goods line is 2 × 11.90 = 23.80, less 10 % = 21.42; adding the 5.95
        // shipping position gives the Warenwert of 27.37.
        var k = BelegKonditionenAuswertung.Auswerten(positionen, null, 0m, 0m, nettoPreise: false);

        Assert.Equal((27.37m, 5.95m, "DHL Paket"), (k.Warenwert, k.VersandBrutto, k.VersandDienst));
        // The 19 % group holds 27.37 gross: net 27.37 / 1.19 = 23.00 and tax 4.37.
        Assert.Equal((19m, 23.00m, 4.37m), (k.MwSt[0].Satz, k.MwSt[0].Netto, k.MwSt[0].Steuer));
    }

    [Fact]
    public void DokumentPositionSnapshot_ToSnapshots_StundenpreisNurFuerNichtPauschaleDienstleistung()
    {
        Produkt[] dienste = [new() { ArtikelTypString = "Dienstleistung", AbrechnungsEinheitString = "Pauschal", Stundenpreis = 50m },
            new() { ArtikelTypString = "Dienstleistung", AbrechnungsEinheitString = "Tag", Stundenpreis = 50m }];

        // Only the Pauschal service gets a unit price of 0; the Tag service takes its hourly price
        // of 50.
        var s = DokumentPositionSnapshot.ToSnapshots(dienste, 0m, 0m, null, null);

        Assert.Equal((0m, 50m), (s[0].EinzelpreisNetto, s[1].EinzelpreisNetto));
    }
}
