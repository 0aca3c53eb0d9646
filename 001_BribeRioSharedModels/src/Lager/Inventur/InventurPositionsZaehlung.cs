using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Zählt die Inventurpositionen je Lagerort: jeder Artikel mit positivem Bestand an einem Ort ist eine
/// Position, Vaterartikel (mit Kindartikeln) zählen nicht, weil sie selbst keinen Bestand führen.
/// </summary>
public static class InventurPositionsZaehlung
{
    public static Dictionary<int, int> JeLagerort(IEnumerable<Lagerbestand> zeilen, IEnumerable<int> vaterProduktIds)
    {
        var vaeter = vaterProduktIds.ToHashSet();
        return zeilen
            .Where(z => z.LagerOrtId > 0 && z.BestandMenge > 0 && !vaeter.Contains(z.ProduktId))
            .GroupBy(z => z.LagerOrtId)
            .ToDictionary(g => g.Key, g => g.Select(z => z.ProduktId).Distinct().Count());
    }
}
