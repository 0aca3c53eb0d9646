/*
 * Unit tests of the purchasing calculators: order totals, lump-sum splits, deadlines, open
 * quantities, status transitions, three-way line matching and order-document planning. Every case
 * calls a static method with literal inputs, and several hand-worked numbers are spelled out in
 * the assertions.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Einkauf;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class EinkaufTests
{
    [Fact]
    public void EinkaufSummenRechner_Berechne_JedeZeileAufCentGerundet()
    {
        // The first line uses its given gross unit price, while the second derives gross from net
        // at 19 percent. The null entry in the list is skipped instead of failing the sum.
        var summen = EinkaufSummenRechner.Berechne(
        [
            new EinkaufBestellPosition { Menge = 3m, EkPreisNetto = 0.335m, EkPreisBrutto = 0.40m },
            new EinkaufBestellPosition { Menge = 3m, EkPreisNetto = 0.335m, MwstSatz = 19m },
            null!,
        ]);

        // Zeilen-Netto je 1,005 -> 1,01; Brutto 3 x 0,40 = 1,20 und 3 x (0,335 * 1,19 = 0,40) = 1,20.
        Assert.Equal((2.02m, 0.38m, 2.40m), (summen.Netto, summen.Steuer, summen.Brutto));
    }

    /// <summary>
    /// The amount 100.004 is rounded to 100.00. Net is 100 / 1.19 = 84.0336, rounded to 84.03, and
    /// the tax is the remainder 15.97, so net plus tax equals gross exactly.
    /// </summary>
    [Fact]
    public void EinkaufSummenRechner_AusPauschalbetrag_SteuerIstDerRest()
    {
        var summen = EinkaufSummenRechner.AusPauschalbetrag(100.004m, 19m);
        Assert.Equal((84.03m, 15.97m, 100.00m), (summen.Netto, summen.Steuer, summen.Brutto));
    }

    [Fact]
    public void EinkaufFristenRechner_AusStammdaten_LieferdatumVorBestelldatum()
    {
        // Ordered on 10 March at 16:00, plus 14 days, gives 24 March at midnight, with the time
        // dropped. The 24-month date counts from 10 March, not from the earlier 1 March.
        Assert.Equal((new DateTime(2025, 3, 24), new DateTime(2027, 3, 10)),
            EinkaufFristenRechner.AusStammdaten(new DateTime(2025, 3, 10, 16, 0, 0), new DateTime(2025, 3, 1), 14, 24));
        // With no order date the first result is null. One month after 31 January 2024 lands on 29
        // February because 2024 is a leap year.
        Assert.Equal(((DateTime?)null, (DateTime?)new DateTime(2024, 2, 29)),
            EinkaufFristenRechner.AusStammdaten(null, new DateTime(2024, 1, 31), 0, 1));
        // A deadline of 24 March has not expired at 23:00 that day; it has expired on 25 March.
        Assert.False(EinkaufFristenRechner.IstAbgelaufen(new DateTime(2025, 3, 24), new DateTime(2025, 3, 24, 23, 0, 0)));
        Assert.True(EinkaufFristenRechner.IstAbgelaufen(new DateTime(2025, 3, 24), new DateTime(2025, 3, 25)));
    }

    [Fact]
    public void EinkaufOffeneMengeCalculator_OhneErledigteUndUeberlieferte()
    {
        ProduktEinkaufZeile Zeile(int status, decimal menge, decimal geliefert) => new() { Status = status, Menge = menge, GelieferteMenge = geliefert };

        // The first two lines leave 10 − 4 = 6 and 5 − 4 = 1 open, totalling 7. The over-delivered
        // line and the three lines with statuses 0, 4 and 5 add nothing.
        Assert.Equal(7m, EinkaufOffeneMengeCalculator.Compute(
            [Zeile(1, 10m, 4m), Zeile(2, 5m, 4m), Zeile(3, 2m, 5m), Zeile(0, 9m, 0m), Zeile(4, 9m, 0m), Zeile(5, 9m, 0m)]));
    }

    [Fact]
    public void EinkaufStatusUebergang_Pruefe_GeliefertErstOhneOffeneMenge()
    {
        EinkaufBestellPosition Position(decimal geliefert, int storniert = 0) => new() { Menge = 2m, GelieferteMenge = geliefert, StornierteMenge = storniert };

        // Of 2 units, 1 has been delivered, so the switch to Geliefert is refused with the given
        // reason key. Once the remaining unit is cancelled, nothing is open and the switch is
        // allowed.
        var teil = EinkaufStatusUebergang.Pruefe(EinkaufBestellStatus.Bestellt, EinkaufBestellStatus.Geliefert, [Position(1m)]);
        Assert.Equal((false, "Purchasing.Validation.Status.NotFullyReceivedYet"), (teil.Erlaubt, teil.GrundSchluessel));
        Assert.True(EinkaufStatusUebergang.Pruefe(EinkaufBestellStatus.Bestellt, EinkaufBestellStatus.Geliefert, [Position(1m, storniert: 1)]).Erlaubt);
    }

    [Fact]
    public void DreiWegeZeilenRechner_Berechne_GutschriftzeileVorDerRechnungszeile()
    {
        // Against 8 ordered units, the invoice lines −2 (net −10) and 10 (net 50) net out to 8
        // billed and 40 net, even though the credit line comes first.
        var zeilen = DreiWegeZeilenRechner.Berechne(
            [new EinkaufBestellPosition { ArtikelNr = "A-1", Bezeichnung = "Schrauben", Menge = 8m }],
            [],
            [new BelegEntryLine { Artikelnr = "A-1", menge = -2m, Netto = -10m }, new BelegEntryLine { Artikelnr = "A-1", menge = 10m, Netto = 50m }]);

        var zeile = Assert.Single(zeilen);
        Assert.Equal((8m, 40m), (zeile.Berechnet, zeile.BerechnetNetto));
    }

    [Fact]
    public void BestellungDokumentPlaner_Plane_ZugestelltUndReklamationBehaltenDasAusgestellteDokument()
    {
        VorhandenerBeleg[] vorhandene = [new VorhandenerBeleg { DokumentId = 42, DruckVersion = 1 }];
        foreach (var status in new[] { EinkaufBestellStatus.Zugestellt, EinkaufBestellStatus.Reklamation })
        {
            // For both statuses, an existing document with print version 1 leads to a new version
            // with print version 2 and no existing document id in the plan.
            var plan = BestellungDokumentPlaner.Plane(status, 3, 119m, vorhandene);
            Assert.Equal((true, 2, (int?)null), (plan.NeueVersion, plan.DruckVersion, plan.VorhandenesDokumentId));
        }
    }
}
