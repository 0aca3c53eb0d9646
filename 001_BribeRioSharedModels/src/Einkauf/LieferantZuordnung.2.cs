namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Ordnet einem gelesenen Empfaengernamen den einen eindeutig passenden Lieferanten
/// zu. Zwei passende Lieferanten sind kein Treffer: im Zweifel nichts.
/// </summary>
public static class LieferantZuordnung
{
    public static Lieferant? FindeZuName(IEnumerable<Lieferant>? lieferanten, string? empfaengerName)
    {
        // A null or blank name never matches.
        string gesucht = (empfaengerName ?? "").Trim();
        if (gesucht.Length == 0 || lieferanten is null)
        {
            return null;
        }

        List<Lieferant> treffer = lieferanten
            .Where(l => l is not null)
            .Where(l => Passt(l.Firmaname, gesucht) || Passt(l.Name, gesucht))
            .Take(2)
            .ToList();
        return treffer.Count == 1 ? treffer[0] : null;
    }

    private static bool Passt(string? kandidat, string gesucht) =>
        !string.IsNullOrWhiteSpace(kandidat) && string.Equals(kandidat.Trim(), gesucht, StringComparison.OrdinalIgnoreCase);
}
