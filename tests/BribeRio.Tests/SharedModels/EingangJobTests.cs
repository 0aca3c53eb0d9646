/*
 * Tests the payload hash for incoming goods and the cancellation check of an incoming process
 * against its positions.
 */
using BribeRio.SharedModels.Eingang;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class EingangJobTests
{
    [Fact]
    public void PayloadHashReihenfolgeEgal_StornoUebergabeSperrtReparaturWarnt()
    {
        KeyValuePair<string, string?> Feld(string k, string? v) => new(k, v);

        // The hash ignores field order, tells null apart from an empty string, and rejects a key
        // given twice.
        var hash = EingangIdempotenzLogik.BerechnePayloadHash([Feld("menge", "2"), Feld("notiz", null)]);
        Assert.Equal(hash, EingangIdempotenzLogik.BerechnePayloadHash([Feld("notiz", null), Feld("menge", "2")]));
        Assert.NotEqual(hash, EingangIdempotenzLogik.BerechnePayloadHash([Feld("menge", "2"), Feld("notiz", "")]));
        Assert.Throws<ArgumentException>(() => EingangIdempotenzLogik.BerechnePayloadHash([Feld("menge", "2"), Feld("menge", "3")]));

        var vorgang = new Eingangsvorgang { Id = 5, FirmaId = 1, Status = EingangsvorgangStatus.DispositionOffen };
        // Local helper: a position of process 5, where reparatur links a repair and uebergeben
        // marks the hand-over to the workshop.
        Eingangsposition Position(int nr, int? reparatur = null, DateTime? uebergeben = null) =>
            new() { Id = nr, PositionsNr = nr, FirmaId = 1, EingangsvorgangId = 5, ReparaturId = reparatur, AnWerkstattUebergebenAmUtc = uebergeben };

        // A position linked to a repair still allows cancellation, but with a warning that names
        // only that position.
        var warnung = EingangStornoPruefer.PruefeStorno(vorgang, [Position(1, reparatur: 9), Position(2)]);
        Assert.Equal((EingangStornoCode.ErlaubtMitWarnung, 1), (warnung.Code, Assert.Single(warnung.BetroffenePositionen).PositionsNr));

        // Once a position has been handed over, cancellation is blocked, and only the handed-over
        // position is listed, not the one with the repair.
        var gesperrt = EingangStornoPruefer.PruefeStorno(vorgang, [Position(1, reparatur: 9), Position(2, uebergeben: DateTime.UtcNow)]);
        Assert.Equal((EingangStornoCode.BlockiertWerkstattUebergabe, 2), (gesperrt.Code, Assert.Single(gesperrt.BetroffenePositionen).PositionsNr));
    }
}
