using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Zählt die Inventurpositionen je Lagerort: die verschiedenen Artikel mit Bestand &gt; 0; ein
/// Vaterartikel mit Varianten zählt nicht als eigene Position.
/// </summary>
public static class InventurPositionsZaehlung
{
    public static Dictionary<int, int> JeLagerort(IEnumerable<Lagerbestand> bestand, IEnumerable<int> vaterProduktIds)
    {
        var vaeter = new HashSet<int>(vaterProduktIds ?? Enumerable.Empty<int>());
        return (bestand ?? Enumerable.Empty<Lagerbestand>())
            .Where(b => b != null && b.LagerOrtId > 0 && b.BestandMenge > 0 && !vaeter.Contains(b.ProduktId))
            .GroupBy(b => b.LagerOrtId)
            .ToDictionary(g => g.Key, g => g.Select(b => b.ProduktId).Distinct().Count());
    }
}
