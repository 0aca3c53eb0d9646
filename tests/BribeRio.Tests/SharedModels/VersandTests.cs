/*
 * Tests the shipping helpers through their public results: carrier tariff calculation from package
 * weight and size, splitting an address line into street, house number and suffix, and merging
 * shipment positions into one package suggestion. Each test builds its inputs inline and compares
 * several result fields at once as a tuple.
 */
using BribeRio.Services.Versand;
using BribeRio.SharedModels.Versand;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class VersandTests
{
    /// <summary>
    /// Builds a package from a weight, which may be null, and three edge lengths in centimetres.
    /// </summary>
    private static Paket Paket(decimal? kg, decimal l, decimal b, decimal h) => new() { GewichtKg = kg, LaengeCm = l, BreiteCm = b, HoeheCm = h };

    [Fact]
    public void CarrierTarifRechner_Berechne_VolumengewichtUndKleinsterPassenderTarif()
    {
        var tarife = CarrierTarifRechner.GetStandardTarife("dhl", 1, 1);

        // 60x40x30 / 5000 = 14,4 kg statt 10 kg -> Paket L; 30x20x10 mit Gurtmass 90 > 80 -> Paket S.
        var ergebnis = new CarrierTarifRechner().Berechne(tarife, [Paket(10m, 60, 40, 30), Paket(1.5m, 30, 20, 10), Paket(null, 1, 1, 1)]);

        // The billable weight 15.9 is 14.4 plus 1.5, and the price 14.38 is the sum of both
        // package tariffs.
        Assert.Equal((true, 9.49m + 4.89m, 15.9m), (ergebnis.Gefunden, ergebnis.Preis, ergebnis.BerechnungsGewichtKg));
        Assert.Equal("2× DHL Paket S · 15,90 kg (Vol.gew.) → 14,38 €", ergebnis.Vorschautext);
    }

    [Fact]
    public void CarrierTarifRechner_Berechne_OhneTarifFuerEinPaketKeinPreis()
    {
        var ergebnis = new CarrierTarifRechner().Berechne(CarrierTarifRechner.GetStandardTarife("DHL", 1, 1), [Paket(1m, 30, 20, 10), Paket(5m, 200, 20, 10)]);

        Assert.Equal((false, (decimal?)null, "Kein passender Tarif — bitte manuell eingeben"), (ergebnis.Gefunden, ergebnis.Preis, ergebnis.Vorschautext));
        // A carrier without standard tariffs yields an empty preview text instead of the no-tariff
        // message.
        Assert.Equal("", new CarrierTarifRechner().Berechne(CarrierTarifRechner.GetStandardTarife("Unbekannt", 1, 1), [Paket(1m, 30, 20, 10)]).Vorschautext);
    }

    [Fact]
    public void AdressZerlegung_Zerlege_StrasseHausnummerZusatz()
    {
        // Surrounding and inner spaces are dropped, the hyphenated range is joined, and the part
        // after the comma becomes the suffix.
        var bereich = AdressZerlegung.Zerlege("  Hauptstr.  12 - 14a, Hinterhaus ");
        Assert.Equal(("Hauptstr.", "12-14a", "Hinterhaus"), (bereich.Strasse, bereich.Hausnummer, bereich.Zusatz));

        // The ordinal "17." stays in the street name, so only the trailing number is taken as the
        // house number.
        var ordnungszahl = AdressZerlegung.Zerlege("Straße des 17. Juni 5");
        Assert.Equal(("Straße des 17. Juni", "5"), (ordnungszahl.Strasse, ordnungszahl.Hausnummer));

        var vorn = AdressZerlegung.Zerlege("12 Hauptstraße");
        Assert.Equal(("Hauptstraße", "12", (string?)null), (vorn.Strasse, vorn.Hausnummer, vorn.Zusatz));

        Assert.Equal(AdressZerlegungStatus.KeineHausnummer, AdressZerlegung.Zerlege("Am Markt").Status);
        Assert.Equal(AdressZerlegungStatus.Leer, AdressZerlegung.Zerlege(" \t").Status);
    }

    [Fact]
    public void PaketAufteilung_EinPaket_GewichtMitNachkommastellen()
    {
        ShipmentPosition[] positionen = [new() { MengeGesamt = 1, GesamtgewichtKg = 1.2m, LaengeCm = 30m, BreiteCm = 20m, HoeheCm = 8m }, new() { MengeGesamt = 2, GesamtgewichtKg = 1.5m }];

        // Weights add up to 2.7 kg, yet the expected suggestion carries no dimensions even though
        // one position has them.
        Assert.Equal(new PaketVorschlag(2.7m, null, null, null), PaketAufteilung.EinPaket(positionen));
    }
}
