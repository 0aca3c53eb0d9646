using BribeRio.SharedModels.Dokumente;

namespace BribeRio.SharedModels.Services;

/// <summary>Positionen eines Auftrags, die geliefert werden, und ihr Schlüssel für Teillieferungen.</summary>
public static class LieferscheinTeillieferung
{
    /// <summary>Dieselbe Regel wie für die Packliste: nur Ware, die mit dem Beleg geliefert wird.</summary>
    public static bool IstLieferbareAuftragsposition(DokumentPositionSnapshot position) =>
        PacklisteRegeln.GehoertAusBelegDazu(position);

    /// <summary>Die Positionskennung; ohne sie Beleg-Id und Zeilenindex, etwa "1042#POS3".</summary>
    public static string EffektiverPositionsKey(int belegId, DokumentPositionSnapshot position, int index)
    {
        var positionId = position?.PositionId?.Trim();
        return !string.IsNullOrEmpty(positionId) ? positionId : $"{belegId}#POS{index}";
    }
}
