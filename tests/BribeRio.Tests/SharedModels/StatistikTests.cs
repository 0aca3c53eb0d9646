/*
 * Covers reorder quantities and target stock, the price-history summary of one product with its
 * warnings, and revenue figures filtered by user. It also covers how document kinds are classified
 * for revenue and the stock range that the product radar computes. Each test calls static methods
 * on its own data.
 */
using BribeRio.SharedModels.Statistik;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class StatistikTests
{
    [Fact]
    public void NachbestellRegel_Menge_GroessereLueckeAbzueglichOffen()
    {
        // The gap to the optimum 20 − 5 = 15 is larger than the sales recommendation 7.2 rounded
        // up to 8, so 15 minus the 3 already on order gives 12.
        Assert.Equal(12, NachbestellRegel.Menge(verfuegbar: 5, offen: 3, mindest: 4, optimal: 20, empfehlungAusVerkauf: 7.2m));
        // Without an optimum and with 5 ≥ minimum 4, the sales recommendation 5.1 rounded up to 6
        // is the larger gap, and the negative open quantity is not added, so the result stays 6.
        Assert.Equal(6, NachbestellRegel.Menge(verfuegbar: 5, offen: -3, mindest: 4, optimal: 0, empfehlungAusVerkauf: 5.1m));
        // Weder Ziel noch Verkauf, aber unter Mindestbestand: 10 - 3 - 2 = 5.
        Assert.Equal(5, NachbestellRegel.Menge(verfuegbar: 3, offen: 2, mindest: 10, optimal: 0, empfehlungAusVerkauf: 0m));
    }

    [Fact]
    public void NachbestellRegel_Zielbestand_MaximalSonstMonatsverkauf()
    {
        // A set maximum of 30 wins. Without one, monthly sales are rounded up (6.1 → 7), but never
        // below the minimum 4 (2.3 → 3 → 4).
        Assert.Equal(30, NachbestellRegel.Zielbestand(4, 30, 50m));
        Assert.Equal(7, NachbestellRegel.Zielbestand(4, 0, 6.1m));
        Assert.Equal(4, NachbestellRegel.Zielbestand(4, 0, 2.3m));
    }

    [Fact]
    public void ProductPriceCalculator_BerechneSummary_OhneKorrekturenUndMargeNurMitEk()
    {
        ProductPriceHistoryPointDto[] punkte =
        [
            new() { Datum = new DateTime(2025, 1, 10), DokumentId = 1, EinzelpreisNetto = 10m, Menge = 2m, ZeileNetto = 20m, EkNettoSnapshot = 8m },
            new() { Datum = new DateTime(2025, 3, 1), DokumentId = 2, EinzelpreisNetto = 13m, Menge = 1m, ZeileNetto = 13m },
            new() { Datum = new DateTime(2025, 3, 5), DokumentId = 3, EinzelpreisNetto = 1m, Menge = 100m, ZeileNetto = 100m, IstKorrekturOderStorno = true },
        ];

        // The third point is flagged as a correction or cancellation, so its 100 pieces at 1 enter
        // neither prices, quantity, revenue nor margin.
        var s = ProductPriceCalculator.BerechneSummary(7, "Schraube", punkte, new DateTime(2025, 3, 10));

        // Gewichtet (2 x 10 + 1 x 13) / 3 = 11; in den letzten 30 Tagen nur der Verkauf zu 13.
        Assert.Equal((13m, 11m, 13m, 3m, 33m), (s.LetzterPreisNetto, s.GewichteterDurchschnittPreisNetto, s.Durchschnitt30Tage, s.VerkaufteMenge, s.UmsatzNetto));
        // Marge nur aus der Zeile mit EK: (20 - 16) / 20 = 20 %.
        Assert.Equal(20m, s.DurchschnittMargeProzent);
        // The last price 13 lies above the average 11 and the 20 % margin is not low, so nothing
        // is reported.
        Assert.Empty(ProductPriceCalculator.BerechneWarnungen(s));
    }

    [Fact]
    public void ProductPriceCalculator_BerechneWarnungen_PreisUnterSchnittUndNegativeMarge()
    {
        // A last price 30 % below the average and a negative margin are both rated critical, in
        // this order.
        var warnungen = ProductPriceCalculator.BerechneWarnungen(new ProductPriceSummaryDto { LetzterPreisNetto = 7m, GewichteterDurchschnittPreisNetto = 10m, DurchschnittMargeProzent = -1m });
        Assert.Equal(new[] { (ProductPriceWarningType.PreisUnterDurchschnitt, ProductPriceSeverity.Kritisch), (ProductPriceWarningType.NegativeMarge, ProductPriceSeverity.Kritisch) },
            warnungen.Select(w => (w.WarningType, w.Severity)));

        // 20 % below the average and a margin of 4.9 % are each reported as a plain warning.
        warnungen = ProductPriceCalculator.BerechneWarnungen(new ProductPriceSummaryDto { LetzterPreisNetto = 8m, GewichteterDurchschnittPreisNetto = 10m, DurchschnittMargeProzent = 4.9m });
        Assert.Equal(new[] { (ProductPriceWarningType.PreisUnterDurchschnitt, ProductPriceSeverity.Warnung), (ProductPriceWarningType.NiedrigeMarge, ProductPriceSeverity.Warnung) },
            warnungen.Select(w => (w.WarningType, w.Severity)));
        // 15 % below the average with no margin given triggers no warning at all.
        Assert.Empty(ProductPriceCalculator.BerechneWarnungen(new ProductPriceSummaryDto { LetzterPreisNetto = 8.5m, GewichteterDurchschnittPreisNetto = 10m }));
    }

    [Fact]
    public void StatistikInMemoryAuswertung_UmsatzKennzahlen_NurZeilenDesGefiltertenBenutzers()
    {
        Guid anna = Guid.NewGuid();
        // Only the creating user, net and purchase amounts vary; gross is net × 1.19.
        StatistikPositionZeile Zeile(Guid? von, decimal netto, decimal? ek) =>
            new() { FirmaId = 1, Rechnungsdatum = new DateTime(2026, 3, 2), DokumentArt = "Rechnung", ErstelltVonBenutzerId = von, ZeileNetto = netto, ZeileBrutto = netto * 1.19m, ZeileEk = ek };
        StatistikPositionZeile[] zeilen = [Zeile(anna, 100m, 60m), Zeile(Guid.NewGuid(), 50m, null)];

        // Filtering only on firm 1 sums both rows, 100 + 50 = 150, while the user filter keeps the
        // first row, whose margin is 100 − 60 = 40.
        var alle = StatistikInMemoryAuswertung.UmsatzKennzahlen(zeilen, new StatistikFilter(1));
        var eigene = StatistikInMemoryAuswertung.UmsatzKennzahlen(zeilen, new StatistikFilter(1) { BenutzerId = anna });

        Assert.Equal((150m, 100m, 40m), (alle.Netto, eigene.Netto, eigene.MargeNetto));
    }

    [Fact]
    public void StatistikRegeln_Klassifiziere_StornoUndProformaMitBindestrichKeinUmsatz()
    {
        // Hyphenated kind names are recognized: a cancellation invoice reduces revenue, and a
        // pro-forma invoice does not count.
        Assert.Equal(StatistikUmsatzWirkung.Negativ, StatistikRegeln.Klassifiziere("Storno-Rechnung").Wirkung);
        Assert.Equal(StatistikUmsatzWirkung.NichtRelevant, StatistikRegeln.Klassifiziere("Proforma-Rechnung").Wirkung);
    }

    [Fact]
    public void ProduktRadarRegeln_Bewerte_ReichweiteUeberDasGroessteDatumOhneLeerdatum()
    {
        // 10000 pieces in stock with one sold per year means a range of about 3.65 million days.
        var p = new ProduktVerkaufsAnalyseDto { HatLagerfuehrung = true, VerfuegbarLager = 10000m, Menge365 = 1m };

        // Bewerte writes its results into the passed objects, so p is checked afterwards.
        ProduktRadarRegeln.Bewerte([p], 365, new DateTime(2026, 3, 1));

        // That range lies beyond the largest DateTime, so no empty-stock date is set and no
        // exception is thrown.
        Assert.True(p.ReichweiteTage > 3_000_000);
        Assert.Null(p.LeerAm);
    }
}
