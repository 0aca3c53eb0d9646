using BribeRio.SharedModels.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Vorschlag für den Zielort einer Wareneingang-Buchung (pro Position). Der Vorschlag
/// ist das Standard-Lager, sonst der erste buchbare Ort – die Entscheidung bleibt
/// beim Benutzer.
/// </summary>
public static class WareneingangZielVorschlag
{
    /// <summary>Buchbarer Ort: nicht inaktiv, weder gesperrt noch archiviert.</summary>
    public static bool IstBuchbar(LagerOrt ort) => ort != null
        && ort.Aktiv != false
        && ort.LagerplatzStatusEnum != LagerplatzStatus.Gesperrt
        && ort.LagerplatzStatusEnum != LagerplatzStatus.Archiviert;

    /// <summary>Buchbare Orte in der bestimmten Reihenfolge: Standard-Lager zuerst, sonst Sortierung → Name.</summary>
    public static IReadOnlyList<LagerOrt> BuchbareOrte(IEnumerable<LagerOrt> orte) => (orte ?? Enumerable.Empty<LagerOrt>())
        .Where(IstBuchbar)
        .OrderByDescending(o => o.IstStandardLager)
        .ThenBy(o => o.SortOrder.GetValueOrDefault(int.MaxValue))
        .ThenBy(o => o.Name)
        .ToList();

    /// <summary>Vorschlag: das Standard-Lager, sonst der erste buchbare Ort; null bei keinem.</summary>
    public static LagerOrt Vorschlag(IEnumerable<LagerOrt> orte)
    {
        // Sorting already puts a standard location first, so the explicit lookup only matters for
        // stability of intent.
        var buchbar = BuchbareOrte(orte);
        // Returns null when no location is bookable; callers must handle that.
        return buchbar.FirstOrDefault(o => o.IstStandardLager) ?? buchbar.FirstOrDefault();
    }
}
