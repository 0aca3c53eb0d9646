namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Eine Kindzeile in der Eltern-Kind-Sicht: das Kindprodukt mit seinem summierten Bestand und der Reservierung.
/// </summary>
public sealed class KindArtikelZeile
{
    public KindArtikelZeile(Produkt produkt, int bestand, int reserviert)
    {
        Produkt = produkt;
        Bestand = bestand;
        Reserviert = reserviert;
    }

    public Produkt Produkt { get; }
    public int Bestand { get; }
    public int Reserviert { get; }
    /// <summary>
    /// Not clamped, so it goes negative when reservations exceed stock.
    /// </summary>
    public int Verfuegbar => Bestand - Reserviert;
}

/// <summary>
/// Berechnet die Kind-Bestandsspalten fuer die Eltern-Kind-Sicht.
/// </summary>
public static class KindBestandAggregator
{
    /// <summary>
    /// Baut je Kind die Zeile: Summe der Bestandsmengen und der Reservierungen
    /// (einschliesslich aufgerundeter Auftragsreservierungen) ueber alle Lagerbestaende.
    /// </summary>
    public static List<KindArtikelZeile> BautZeilen(
        IEnumerable<Produkt> kinder,
        IEnumerable<Lagerbestand>? bestaende)
    {
        var zeilen = new List<KindArtikelZeile>();
        if (kinder is null)
        {
            return zeilen;
        }

        // Sums per product id across all stock rows, so each child needs only one lookup.
        var nachId = new Dictionary<int, (int Bestand, int Reserviert)>();
        if (bestaende is not null)
        {
            foreach (var b in bestaende)
            {
                // Null rows and rows with a non-positive product id add nothing.
                if (b is null || b.ProduktId <= 0)
                {
                    continue;
                }

                // A miss leaves summe at (0, 0), so the first row for an id starts from zero.
                nachId.TryGetValue(b.ProduktId, out var summe);
                // Order reservations are rounded up per row before summing: two rows of 0.2 add 2,
                // not 1.
                nachId[b.ProduktId] = (
                    summe.Bestand + b.BestandMenge,
                    summe.Reserviert + b.ReserviertMenge + (int)Math.Ceiling(b.AuftragsReserviertMenge));
            }
        }

        // Rows keep the order of kinder, and a child listed twice gets two rows.
        foreach (var kind in kinder)
        {
            if (kind is null)
            {
                continue;
            }

            // A child without ProduktID looks up 0, which is never stored, so it shows 0 stock and
            // 0 reserved.
            nachId.TryGetValue(kind.ProduktID ?? 0, out var summe);
            zeilen.Add(new KindArtikelZeile(kind, summe.Bestand, summe.Reserviert));
        }

        return zeilen;
    }
}
