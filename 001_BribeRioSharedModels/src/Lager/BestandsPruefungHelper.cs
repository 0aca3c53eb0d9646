namespace BribeRio.SharedModels.Lager;

public sealed class BestandsUnterdeckung
{
    public BestandsUnterdeckung(int produktId, int benoetigt, int verfuegbar)
    {
        ProduktId = produktId;
        Benoetigt = benoetigt;
        Verfuegbar = verfuegbar;
    }

    public int ProduktId { get; }
    public int Benoetigt { get; }
    public int Verfuegbar { get; }
}

public static class BestandsPruefungHelper
{
    /// <summary>
    /// Gesamt verfuegbarer Lagerbestand ueber alle uebergebenen Positionen.
    /// Schneidet negative Werte auf 0, damit sie die Summe nicht ins Negative ziehen.
    /// </summary>
    public static int VerfuegbarGesamt(IEnumerable<Lagerbestand> lagerbestaende)
    {
        if (lagerbestaende == null)
        {
            return 0;
        }

        // Null entries are skipped, and negative places count as 0 so they cannot eat stock held
        // elsewhere: 5 and -3 give 5, not 2. A total past int.MaxValue makes Sum throw
        // OverflowException.
        return lagerbestaende
            .Where(l => l is not null)
            .Sum(l => Math.Max(0, l.Verfuegbar));
    }

    /// <summary>
    /// Prueft, ob der benoetigte Bedarf aus dem vorhandenen Lagerbestand gedeckt ist.
    /// Gibt null zurueck wenn genug verfuegbar ist (kein Bestandsmangel);
    /// andernfalls eine <see cref="BestandsUnterdeckung"/> mit der Fehlmenge.
    /// Wirft keine Exception.
    /// </summary>
    public static BestandsUnterdeckung PruefeUnterdeckung(int produktId, int benoetigt, IReadOnlyCollection<Lagerbestand> lagerbestaende)
    {
        // Zero or negative demand is never a shortage.
        if (benoetigt <= 0)
        {
            return null;
        }

        if (lagerbestaende == null || lagerbestaende.Count == 0)
        {
            return new BestandsUnterdeckung(produktId, benoetigt, 0);
        }

        int verfuegbar = VerfuegbarGesamt(lagerbestaende);
        // An exact match counts as covered: needing 7 with 7 available gives null, while 8 gives a
        // shortage of 8 against 7.
        return verfuegbar >= benoetigt ? null : new BestandsUnterdeckung(produktId, benoetigt, verfuegbar);
    }
}
