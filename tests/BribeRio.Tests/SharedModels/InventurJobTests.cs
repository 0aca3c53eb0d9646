using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class InventurJobTests
{
    private static InventurPosition Position(int id, int soll, int? ist, InventurAbweichungsGrund? grund = null) =>
        new() { Id = id, ProduktId = id, LagerortId = 3, SollMenge = soll, IstMenge = ist, Gezaehlt = ist.HasValue, AbweichungsGrund = grund };

    [Fact]
    public void InventurAbschlussPlaner_Erstelle_KorrekturJeAbweichungUngezaehltSperrt()
    {
        var inventur = new LagerplatzInventur { Status = InventurStatus.ZurPruefung };

        var plan = InventurAbschlussPlaner.Erstelle(inventur, [Position(1, 10, 8, InventurAbweichungsGrund.Beschaedigt), Position(2, 5, 5)]);
        Assert.True(plan.Abschliessbar);
        // Only the differing position gives a correction, 8 − 10 = −2. The matching count gives
        // none.
        Assert.Equal((1, 10, 8, -2), (Assert.Single(plan.Korrekturen).ProduktId, plan.Korrekturen[0].SollMenge, plan.Korrekturen[0].IstMenge, plan.Korrekturen[0].Differenz));

        // A single uncounted position blocks closing.
        Assert.False(InventurAbschlussPlaner.Erstelle(inventur, [Position(1, 10, 8, InventurAbweichungsGrund.Beschaedigt), Position(2, 5, null)]).Abschliessbar);
    }
}
