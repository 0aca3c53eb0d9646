using System.Linq;

namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Die Reihenfolge der Befunde auf dem Arbeitsstapel: dringlichste Stufe zuerst,
/// innerhalb einer Stufe Befunde mit Betrag zuerst, danach höherer Betrag, dann höhere
/// Sicherheit, zuletzt die Kennung.
/// </summary>
public static class Befundreihenfolge
{
    /// <summary>
    /// Ordnet die Befunde in die Reihenfolge des Stapels.
    /// </summary>
    public static IReadOnlyList<Befund> Ordne(IEnumerable<Befund> befunde) =>
        befunde
            .OrderByDescending(b => Befundstufe.Rang(b.Dringlichkeit))
            // Befunde mit Betrag vor denen ohne.
            .ThenByDescending(b => b.Betrag.HasValue)
            .ThenByDescending(b => b.Betrag.GetValueOrDefault())
            .ThenByDescending(b => Befundstufe.Rang(b.Sicherheit))
            .ThenBy(b => b.Id, StringComparer.Ordinal)
            .ToList();
}
