namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Die Reihenfolge der Befundliste. Sie ordnet nach Dringlichkeit:
/// kritische Befunde zuerst, je Stufe Befunde mit Betrag vor solchen ohne und der
/// größte Betrag zuerst, dann die sicherere Stufe — und zuletzt die Id: die
/// Reihenfolge ist reproduzierbar.
/// </summary>
public static class Befundreihenfolge
{
    /// <summary>Ordnet die Befunde nach Dringlichkeit, Betrag, Sicherheit und Id.</summary>
    public static IReadOnlyList<Befund> Ordne(IEnumerable<Befund> befunde) =>
        befunde.OrderByDescending(b => Befundstufe.Rang(b.Dringlichkeit))
               .ThenByDescending(b => b.Betrag.HasValue)
               .ThenByDescending(b => b.Betrag ?? 0m)
               .ThenByDescending(b => Befundstufe.Rang(b.Sicherheit))
               .ThenBy(b => b.Id, StringComparer.Ordinal)
               .ToList();
}
