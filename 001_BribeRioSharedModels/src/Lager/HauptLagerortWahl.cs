namespace BribeRio.SharedModels.Lager;

public static class HauptLagerortWahl
{
    /// <summary>
    /// Waehlt den Hauptlagerort eines Artikels: den Lagerbestand mit dem meisten verfuegbaren,
    /// dann dem hoechsten Bestand; bei Gleichstand entscheidet der Gridname.
    /// </summary>
    public static Lagerbestand? Waehle(IEnumerable<Lagerbestand>? bestaende)
    {
        if (bestaende is null)
        {
            return default;
        }

        // A null, empty or all-null input gives null. The name comparison is ordinal and ignores
        // case: with equal counts, "a1" wins over "B1".
        return bestaende
            .Where(b => b is not null)
            .OrderByDescending(b => b.Verfuegbar)
            .ThenByDescending(b => b.BestandMenge)
            .ThenBy(b => b.LagerortGridName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Anzahl verschiedener Lagerorte des Artikels.
    /// </summary>
    public static int ZaehleVerschiedeneOrte(IEnumerable<Lagerbestand>? bestaende)
    {
        // Several stock rows at the same LagerOrtId count as one place.
        return bestaende is null
            ? 0
            : bestaende.Where(b => b is not null).Select(b => b.LagerOrtId).Distinct().Count();
    }

    /// <summary>Anzahl der Lagerorte neben dem Hauptlagerort.</summary>
    public static int ZaehleWeitereOrte(IEnumerable<Lagerbestand>? bestaende)
    {
        var anzahl = ZaehleVerschiedeneOrte(bestaende);
        // Zero or one place means there are no further places.
        return anzahl <= 1 ? 0 : anzahl - 1;
    }
}
