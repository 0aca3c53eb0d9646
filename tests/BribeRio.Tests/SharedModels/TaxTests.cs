/*
 * Drives TaxDecisionService through a context builder, then checks overrides on the decision
 * snapshot, OSS threshold evaluation and distance-sale routing. Further tests cover VAT ID format
 * checks, linear and declining-balance depreciation with a monthly plan, asset tax data
 * validation, OSS quarter deadlines, the reporting date of intra-community supplies and the
 * low-value asset check. Except for the one shared decision service instance inside a test, each
 * call works only on its own data.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Tax;
using BribeRio.SharedModels.Tax.Euer;
using BribeRio.SharedModels.Tax.UStVa;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class TaxTests
{
    /// <summary>
    /// The firm is always German, any VAT ID counts as checked and valid, and the tax point is
    /// fixed; tests vary the other fields and change properties afterwards.
    /// </summary>
    private static VatContext Kontext(string lieferland, bool? unternehmer = null, string? ustId = null, params double[] saetze) => new()
    {
        FirmaLandIso2 = "DE", LieferlandIso2 = lieferland, KundeIstUnternehmer = unternehmer, KundeUstIdNr = ustId,
        UstIdGeprueft = true, UstIdGueltig = true, ProduktSteuersaetze = saetze, TaxPointDate = new DateTime(2026, 3, 1)
    };

    [Fact]
    public void TaxDecisionService_DecideDetailed_SteuerfallNachLieferlandUndKunde()
    {
        var dienst = new TaxDecisionService();

        // Only 7 % and 0 % products give the reduced domestic case with 7 %, and 7.0 and 7.00
        // count as one rate.
        var inland = dienst.DecideDetailed(Kontext("DE", saetze: [7.0, 7.00, 0.0]));
        Assert.Equal((TaxCase.DomesticReduced, 7.0, "DE_RED"), (inland.TaxCase, inland.MwStSatz, inland.RuleCode));
        // One product at 19 % lifts the whole document to 19 %.
        Assert.Equal(19.0, dienst.DecideDetailed(Kontext("DE", saetze: [7.0, 19.0])).MwStSatz);

        // A business customer in another EU country with a VAT ID gets a tax-free intra-community
        // supply and no warning.
        var igl = dienst.DecideDetailed(Kontext("AT", true, "ATU12345678"));
        Assert.Equal((TaxCase.EuB2BIntraCommunitySupply, 0.0, true, ""), (igl.TaxCase, igl.MwStSatz, igl.IsTaxFree, igl.UserWarning));

        // Without the ID the same case falls back to manual review and asks for the ID.
        var ohneUstId = dienst.DecideDetailed(Kontext("AT", true));
        Assert.Equal((TaxCase.ManualCheckRequired, true, true), (ohneUstId.TaxCase, ohneUstId.RequiresManualReview, ohneUstId.RequiresVatId));

        // A private customer outside the EU gets a tax-free export.
        var ausfuhr = dienst.DecideDetailed(Kontext("US", false));
        Assert.Equal((TaxCase.ThirdCountryExport, 0.0, true), (ausfuhr.TaxCase, ausfuhr.MwStSatz, ausfuhr.IsTaxFree));

        // A private EU customer with no threshold state set is charged the German rate of 19 %.
        var privatEu = dienst.DecideDetailed(Kontext("FR", false));
        Assert.Equal((TaxCase.EuB2C, 19.0), (privatEu.TaxCase, privatEu.MwStSatz));

        var klein = Kontext("DE");
        klein.FirmaUmsatzbesteuerung = "Kleinunternehmer (§19)";
        // The small-business text on the firm overrides every other case and sets the rate to 0.
        Assert.Equal((TaxCase.SmallBusiness, 0.0), (dienst.DecideDetailed(klein).TaxCase, dienst.DecideDetailed(klein).MwStSatz));
    }

    [Fact]
    public void TaxDecisionService_DecideDetailed_GepruefteUngueltigeUstIdNichtSteuerfrei()
    {
        var ctx = Kontext("AT", true, "ATU12345678");
        // The ID has been checked but found invalid.
        ctx.UstIdGueltig = false;

        var ergebnis = new TaxDecisionService().DecideDetailed(ctx);

        // An invalid ID must not lead to tax freedom; the case goes to manual review instead.
        Assert.Equal((TaxCase.ManualCheckRequired, false, true), (ergebnis.TaxCase, ergebnis.IsTaxFree, ergebnis.RequiresManualReview));
    }

    [Fact]
    public void TaxDecisionSnapshotMapper_MitUebersteuerung_OhneBefreiungsgrundKeinAlterGrund()
    {
        var snapshot = TaxDecisionSnapshotMapper.CreateSnapshot(new TaxDecisionService().DecideDetailed(Kontext("DE")), Kontext("DE"));
        // The first override marks the document tax-free with an exemption reason.
        var befreit = TaxDecisionSnapshotMapper.MitUebersteuerung(snapshot, 0.0, TaxCategory.TaxFree, "§4 Nr. 14 UStG", "Heilbehandlung", "anna", new DateTime(2026, 3, 2));

        var normal = TaxDecisionSnapshotMapper.MitUebersteuerung(befreit, 19.0, TaxCategory.Normal, " ", "Korrektur", "anna", new DateTime(2026, 3, 3));

        // Switching back to normal with a blank reason clears the old exemption reason instead of
        // carrying it over.
        Assert.Equal((TaxCategory.Normal, (string?)null), (normal.ManualTaxCategory, normal.ManualTaxExemptionReason));
    }

    /// <summary>
    /// The flag says whether the previous year's turnover can be relied on; it defaults to true.
    /// </summary>
    private static OssThresholdState Stand(decimal vorjahr, decimal laufend, bool belastbar = true) =>
        new() { RelevantTurnoverPreviousYear = vorjahr, RelevantTurnoverCurrentYear = laufend, PreviousYearIsReliable = belastbar };

    [Fact]
    public void OssThresholdEvaluator_BereitsDerUeberschreitendeUmsatzImBestimmungsland()
    {
        // 9400 + 600 reaches exactly 10000 and stays below the threshold, while 9500 + 600 = 10100
        // exceeds it, so this very transaction already falls under the destination principle.
        var genau = OssThresholdEvaluator.Evaluate(Stand(8000m, 9400m), OssSupplyType.Goods, 600m);
        var ueber = OssThresholdEvaluator.Evaluate(Stand(8000m, 9500m), OssSupplyType.Goods, 600m);

        Assert.Equal((OssThresholdStatus.BelowThreshold, false), (genau.Status, genau.AppliesDestinationPrinciple));
        Assert.Equal((OssThresholdStatus.ExceededByThisTransaction, true, 10100m), (ueber.Status, ueber.AppliesDestinationPrinciple, ueber.TurnoverAfterThresholdTransaction));
    }

    [Fact]
    public void OssThresholdEvaluator_VorjahrUndUnsichereAngaben()
    {
        // A previous year above 10000 counts as exceeded even when that year is flagged as
        // unreliable.
        Assert.Equal(OssThresholdStatus.ExceededPreviousYear, OssThresholdEvaluator.Evaluate(Stand(10000.01m, 0m, belastbar: false), OssSupplyType.Goods, 1m).Status);
        // An unreliable previous year of zero gives an unknown status: no destination principle,
        // but manual review.
        var unbekannt = OssThresholdEvaluator.Evaluate(Stand(0m, 0m, belastbar: false), OssSupplyType.Goods, 1m);
        Assert.Equal((OssThresholdStatus.Unknown, false, true), (unbekannt.Status, unbekannt.AppliesDestinationPrinciple, unbekannt.RequiresManualReview));
        Assert.Equal(OssThresholdStatus.AlreadyExceededCurrentYear, OssThresholdEvaluator.Evaluate(Stand(0m, 10000.01m), OssSupplyType.Goods, 1m).Status);
        // Other B2C services are outside the threshold, so the destination principle always
        // applies and no threshold amount is recorded.
        var sonstige = OssThresholdEvaluator.Evaluate(Stand(0m, 20000m), OssSupplyType.OtherB2CService, 500m);
        Assert.Equal((OssThresholdStatus.NotRelevant, true, 0m), (sonstige.Status, sonstige.AppliesDestinationPrinciple, sonstige.ThresholdTransactionAmount));
    }

    [Fact]
    public void OssFernverkaufRegel_Evaluate_WareAusAnderemMitgliedstaatUnterDerSchwelleNichtInland()
    {
        var ctx = Kontext("NL", false);
        ctx.OssUmsatzart = OssSupplyType.Goods;
        // The goods are dispatched from another member state, not from the German firm's country.
        ctx.VersandStartLandIso2 = "PL";
        ctx.NettobetragEur = 100m;
        ctx.SchwellenStand = Stand(0m, 0m);

        // Below the threshold such a sale must not be reported as German domestic VAT; only that
        // route is ruled out here.
        Assert.NotEqual(ReportingRoute.GermanDomesticVat, OssFernverkaufRegel.Evaluate(ctx, "NL", "DE").ReportingRoute);
    }

    /// <summary>
    /// German IDs are accepted with spaces, dots, dashes and lowercase, and the check digit decides
    /// between the first two cases. Austrian IDs need "U" plus eight digits, an unknown country
    /// code passes on its pattern, "D1234" fails, and an empty ID counts as valid.
    /// </summary>
    [Theory]
    [InlineData("de 136.695-976", true)]
    [InlineData("DE136695977", false)]
    [InlineData("ATU12345678", true)]
    [InlineData("ATU1234567", false)]
    [InlineData("XX12", true)]
    [InlineData("D1234", false)]
    [InlineData("", true)]
    public void UstIdFormat_IstGueltig_MusterUndDeutschePruefziffer(string ustId, bool gueltig) =>
        Assert.Equal(gueltig, UstIdFormat.IstGueltig(ustId));

    [Fact]
    public void AfaRechner_Linear_ZeitanteiligUndRestImLetztenJahr()
    {
        // 1000 over 36 months starting mid-April: the first year counts 9 months (April in full),
        // 1000 / 36 × 9 = 250. Full years get 333.33, and the last 3 months take the remainder
        // 1000 − 250 − 666.66 = 83.34.
        var verlauf = AfaRechner.Linear(1000m, new DateTime(2024, 4, 15), 36);

        Assert.Equal(new[] { (2024, 9, 250.00m), (2025, 12, 333.33m), (2026, 12, 333.33m), (2027, 3, 83.34m) },
            verlauf.Select(s => (s.Wirtschaftsjahr, s.Monate, s.Betrag)));
        Assert.Equal(0m, AfaRechner.Restbuchwert(1000m, verlauf));
        Assert.All(verlauf, s => Assert.Equal(AfaScheibenArt.Linear, s.Art));
        // 12000 over 36 months gives monthly shares of 333.33 or 333.34 that add up to exactly
        // 12000 / 36 × 9 = 3000 for April to December.
        var plan = AbschreibungsplanBauer.Plan(new Anlagegut { Id = 1, Bemessungsgrundlage = 12000m, NutzungsdauerMonate = 36, AfaBeginn = new DateTime(2026, 4, 15) }, AfaRegelwerk.AusAuftrag(), 2026);
        var monate = plan.Monate(2026);
        Assert.Equal((4, 333.33m, 12, 333.34m, 3000m), (monate[0].Monat, monate[0].Betrag, monate[^1].Monat, monate[^1].Betrag, monate.Sum(m => m.Betrag)));
    }

    [Fact]
    public void AnlageSteuerdatenRegeln_Pruefe_JedeZuordnungAusserDemStandardGiltAlsGewaehlt()
    {
        // A private asset with no VAT assignment and 5 % business use counts as computable once
        // date and proof are given.
        var daten = new AnlageSteuerdaten { Vermoegenszuordnung = AnlageVermoegenszuordnung.Privatvermoegen, UmsatzsteuerZuordnung = AnlageUmsatzsteuerZuordnung.Keine,
            BetrieblicheNutzungProzent = 5m, Zuordnungsdatum = new DateTime(2026, 1, 2), Nachweis = "Fahrtenbuch" };
        Assert.True(AnlageSteuerdatenRegeln.Pruefe(daten).IstBerechenbar);

        // Leaving the assignment at its default is treated as not chosen.
        daten.Vermoegenszuordnung = default;
        Assert.False(AnlageSteuerdatenRegeln.Pruefe(daten).IstBerechenbar);
        daten.Gueterart = AnlageGueterart.Grundstueck;
        daten.Vermoegenszuordnung = AnlageVermoegenszuordnung.GepruefterGrundstuecksanteil;
        daten.GepruefteAnschaffungskosten = daten.GepruefteAnschaffungskostenNetto = 50000m;
        daten.GepruefteAbziehbareVorsteuer = 0m;
        // A checked share of a property becomes computable once checked costs and deductible input
        // tax are set, even when that tax is zero.
        Assert.True(AnlageSteuerdatenRegeln.Pruefe(daten).IstBerechenbar);
    }

    [Fact]
    public void AfaRechner_Degressiv_WechselZurLinearenAfa()
    {
        var beginn = new DateTime(2025, 1, 1);
        // Linear auf den Restwert erreicht den degressiven Betrag 2031: 1779,78 * 12/48 = 444,95 = 1779,78 * 25 %.
        Assert.Equal(2031, AfaRechner.WechselVorschlag(10000m, beginn, 120, 25m));

        // The first slices are 25 % of 10000 = 2500 and 25 % of 7500 = 1875.
        var verlauf = AfaRechner.Degressiv(10000m, beginn, 120, 25m, wechselLinearAb: 2031);
        Assert.Equal(new[] { 2500m, 1875m }, verlauf.Take(2).Select(s => s.Betrag));
        Assert.Equal((AfaScheibenArt.Degressiv, AfaScheibenArt.Linear, 444.95m), (verlauf[5].Art, verlauf[6].Art, verlauf[6].Betrag));
        // 120 months from the first of January give 10 yearly slices, and the last one leaves a
        // book value of 0.
        Assert.Equal((10, 0m), (verlauf.Count, verlauf[^1].RestbuchwertDanach));
    }

    [Fact]
    public void OssQuartal_AbgabefristEndeDesFolgemonats()
    {
        var q4 = OssQuartal.Fuer(new DateTime(2024, 11, 15));
        // November falls in the fourth quarter, whose deadline is the end of January of the next
        // year; after that comes the first quarter of the next year.
        Assert.Equal((2024, 4, new DateTime(2025, 1, 31)), (q4.Jahr, q4.Quartal, q4.Abgabefrist));
        Assert.Equal(new DateTime(2025, 7, 31), new OssQuartal(2025, 2).Abgabefrist);
        Assert.Equal(new OssQuartal(2025, 1), q4.Naechstes);
    }

    [Fact]
    public void UStVaPeriodenregel_IgLieferung_RechnungsdatumHoechstensEndeFolgemonat()
    {
        var lieferung = new DateTime(2025, 1, 15);
        // For a delivery in January, an invoice in March is capped at the end of February, an
        // invoice in early February counts as issued, an invoice dated before the delivery yields
        // the delivery date, and no invoice yields null.
        Assert.Equal(new DateTime(2025, 2, 28), UStVaPeriodenregel.InnergemeinschaftlicheLieferung(lieferung, new DateTime(2025, 3, 10)));
        Assert.Equal(new DateTime(2025, 2, 5), UStVaPeriodenregel.InnergemeinschaftlicheLieferung(lieferung, new DateTime(2025, 2, 5)));
        Assert.Equal(lieferung, UStVaPeriodenregel.InnergemeinschaftlicheLieferung(lieferung, new DateTime(2025, 1, 2)));
        Assert.Null(UStVaPeriodenregel.InnergemeinschaftlicheLieferung(lieferung, null));
    }

    [Fact]
    public void GwgPruefer_Pruefe_MeldetGueterUnterDerGrenze()
    {
        // All assets start depreciation in May and differ only in amount and method.
        Anlagegut Gut(int id, decimal kosten, AfaMethode methode) => new() { Id = id, Bemessungsgrundlage = kosten, Methode = methode, AfaBeginn = new DateTime(2025, 5, 1) };
        Anlagegut[] gueter = [Gut(1, 760m, AfaMethode.Linear), Gut(2, 500m, AfaMethode.Linear), Gut(3, 790m, AfaMethode.GeringwertigesWirtschaftsgut),
            Gut(4, 500m, AfaMethode.GeringwertigesWirtschaftsgut), Gut(5, 900m, AfaMethode.Linear), Gut(6, 300m, AfaMethode.Sammelposten)];

        // Grenze 800, dicht = hoechstens 5 % (40,00) darunter.
        Assert.Equal(new[] { (1, GwgBefundArt.KommtAlsGwgInBetracht, (decimal?)40m), (2, GwgBefundArt.KommtAlsGwgInBetracht, null), (3, GwgBefundArt.DichtAnDerGrenze, 10m) },
            GwgPruefer.Pruefe(gueter, AfaRegelwerk.AusAuftrag()).Select(b => (b.AnlagegutId, b.Art, b.AbstandZurGrenze)));
        // Without a rule set no limit is known, and the check says so instead of judging.
        Assert.Equal(GwgBefundArt.GrenzeNichtHinterlegt, GwgPruefer.PruefeEines(gueter[3], null).Art);
    }
}
