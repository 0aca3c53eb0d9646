/*
 * xUnit tests for the inventory-count helpers: closing plans built from counted positions,
 * campaign reports built from campaign figures, and release plans for campaign storage places.
 * Each test builds plain in-memory objects, calls one static planner, and checks the result, so
 * the tests share no state and can run in any order.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class InventurJobTests
{
    /// <summary>
    /// Builds a count position whose Id and ProduktId are both the given id, always at storage
    /// place 3. Gezaehlt is true exactly when ist has a value, so passing null yields an uncounted
    /// position.
    /// </summary>
    private static InventurPosition Position(int id, int soll, int? ist, InventurAbweichungsGrund? grund = null) =>
        new() { Id = id, ProduktId = id, LagerortId = 3, SollMenge = soll, IstMenge = ist, Gezaehlt = ist.HasValue, AbweichungsGrund = grund };

    [Fact]
    public void InventurAbschlussPlaner_Erstelle_KorrekturJeAbweichungUngezaehltSperrt()
    {
        var inventur = new LagerplatzInventur { Status = InventurStatus.ZurPruefung };

        // Position 1 expects 10 and counts 8, so its correction has Differenz 8 - 10 = -2.
        // Position 2 matches its expected 5, so the test expects only one correction.
        var plan = InventurAbschlussPlaner.Erstelle(inventur, [Position(1, 10, 8, InventurAbweichungsGrund.Beschaedigt), Position(2, 5, 5)]);
        Assert.True(plan.Abschliessbar);
        Assert.Equal((1, 10, 8, -2), (Assert.Single(plan.Korrekturen).ProduktId, plan.Korrekturen[0].SollMenge, plan.Korrekturen[0].IstMenge, plan.Korrekturen[0].Differenz));

        // The same inventory with position 2 left uncounted must not be closable, even though the
        // counted deviation has a reason.
        Assert.False(InventurAbschlussPlaner.Erstelle(inventur, [Position(1, 10, 8, InventurAbweichungsGrund.Beschaedigt), Position(2, 5, null)]).Abschliessbar);
    }

    [Fact]
    public void InventurKampagnenBerichtAufbereiter_OhneBeschriftungen_BerichtMitEigenenTexten()
    {
        var kampagne = new InventurKampagne { Id = 1, Bezeichnung = "Jahresinventur" };
        var sitzung = new LagerplatzInventur { Id = 5, Status = InventurStatus.Abgeschlossen };
        // One session links campaign 1 to storage place 3 and inventory 5, and that place carries
        // a building and a shelf. The report below must turn these into a readable area label.
        var stand = InventurKampagnenKennzahlen.Berechne(kampagne, [], [new InventurKampagneSitzung { KampagneId = 1, LagerortId = 3, InventurId = 5 }],
            [sitzung], [new LagerOrt { Id = 3, Gebaeude = "Halle 2", Regal = "34" }], null, null);

        // Every label in the caption object is null, and the test expects the report to fall back
        // to its own texts. That means building plus "Regal" for the area, and the shared status
        // label for the session state.
        var bericht = InventurKampagnenBerichtAufbereiter.Aufbereiten(stand, null, null, null, null, false,
            new InventurKampagnenBerichtBeschriftung(null, null, null, null, null, null), "Firma", "anna", new DateTime(2026, 1, 1));

        Assert.Equal("Halle 2 · Regal 34", Assert.Single(bericht.Bereiche).Regal);
        Assert.Equal(InventurTexte.StatusLabel(InventurStatus.Abgeschlossen), Assert.Single(bericht.Sitzungen).Zustand);
    }

    [Fact]
    public void InventurKampagneFreigabePlaner_Plane_AnzulegenNurFuerNeuePlaetze()
    {
        // Places 3, 4 and 6 are requested, and only 3 and 6 are campaign places. Place 3 already
        // has a completed session, so the test expects place 6 to be the only one planned for
        // creation.
        var plan = InventurKampagneFreigabePlaner.Plane(1, [3, 4, 6],
            [new InventurKampagnePlatz { KampagneId = 1, LagerortId = 3 }, new InventurKampagnePlatz { KampagneId = 1, LagerortId = 6 }],
            [new InventurKampagneSitzung { KampagneId = 1, LagerortId = 3, InventurId = 5 }],
            [new LagerplatzInventur { Id = 5, LagerortId = 3, Status = InventurStatus.Abgeschlossen }],
            [new LagerOrt { Id = 3 }, new LagerOrt { Id = 4 }, new LagerOrt { Id = 6 }]);

        Assert.Equal(6, Assert.Single(plan.Anzulegen).LagerortId);
    }
}
