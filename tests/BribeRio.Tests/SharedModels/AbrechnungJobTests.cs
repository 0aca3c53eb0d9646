/*
 * Tests the rule that compares an order's positions with the invoices covering them and reports
 * how far the order is covered.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Abrechnung;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class AbrechnungJobTests
{
    /// <summary>
    /// Builds a position snapshot with source position id, text, quantity and gross unit price at
    /// 19 % tax.
    /// </summary>
    private static DokumentPositionSnapshot Zeile(string id, string text, decimal anzahl, decimal brutto) =>
        new() { QuellPositionId = id, Bezeichnung = text, Anzahl = anzahl, EinzelpreisBrutto = brutto, UmsatzsteuerProzent = 19m };

    [Fact]
    public void AuftragsAbdeckungRegel_Bewerte_TeilweiseVollstaendigUndOhneRechnung()
    {
        var basis = new Dokument { ID = 1 };
        DokumentPositionSnapshot[] auftrag = [Zeile("p1", "Tisch", 2m, 500m), Zeile("p2", "Stuhl", 4m, 100m)];
        var tische = new AbdeckungsBeleg(11, 1001, 1000m, [Zeile("p1", "Tisch", 2m, 500m)]);
        var stuehle = new AbdeckungsBeleg(12, 1002, 400m, [Zeile("p2", "Stuhl", 4m, 100m)]);

        // One invoice that covers only the tables leaves the chairs open, giving state Teilweise
        // with "Stuhl" as the single open position.
        var teil = AuftragsAbdeckungRegel.Bewerte(basis, auftrag, [tische]);
        Assert.Equal((AbdeckungsStand.Teilweise, "Stuhl"), (teil.Stand, Assert.Single(teil.OffenePositionen)));
        var voll = AuftragsAbdeckungRegel.Bewerte(basis, auftrag, [tische, stuehle]);
        // With both invoices the state is VollstaendigSicher, the order share sums to 1400 = 2 ×
        // 500 + 4 × 100, and full coverage blocks by positions.
        Assert.Equal((AbdeckungsStand.VollstaendigSicher, 1400m, true), (voll.Stand, voll.SummeAuftragsanteil, AuftragsAbdeckungRegel.SperrtDurchPositionen(voll)));

        // No invoices at all still yields Teilweise, not a separate empty state.
        Assert.Equal(AbdeckungsStand.Teilweise, AuftragsAbdeckungRegel.Bewerte(basis, auftrag, []).Stand);
    }
}
