/*
 * Finds the single supplier whose company name or name equals a recipient name, ignoring case and
 * surrounding spaces.
 */
namespace BribeRio.SharedModels.Einkauf;

public static class LieferantZuordnung
{
    public static Lieferant? FindeZuName(IEnumerable<Lieferant?>? lieferanten, string? empfaengerName)
    {
        var gesucht = (empfaengerName ?? "").Trim();
        if (gesucht.Length == 0 || lieferanten is null) return null;

        // Taking two is enough to see ambiguity: two matches, like none, return null.
        var treffer = lieferanten
            .Where(l => l is not null)
            .Where(l => Passt(l!.Firmaname, gesucht) || Passt(l!.Name, gesucht))
            .Take(2)
            .ToList();
        return treffer.Count == 1 ? treffer[0] : null;
    }

    private static bool Passt(string? kandidat, string gesucht)
        => !string.IsNullOrWhiteSpace(kandidat) && string.Equals(kandidat.Trim(), gesucht, StringComparison.OrdinalIgnoreCase);
}
