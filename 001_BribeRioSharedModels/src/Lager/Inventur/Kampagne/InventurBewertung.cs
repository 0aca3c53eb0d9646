namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Wertzahlen eines Kampagnenstands.
/// Rein abgeleitet: Differenzwert = Fehlwert + Mehrwert. <see cref="Bewertet"/> zaehlt die Positionen mit Wert.
/// Der Differenzwert ist null, wenn Positionen mit Differenz vorliegen, aber keine davon bewertbar ist.
/// </summary>
public sealed record InventurWertzahlen(
    decimal? Differenzwert,
    decimal Fehlwert,
    decimal Mehrwert,
    int Bewertet,
    int OhneBewertung,
    int Festgeschrieben,
    int NichtFestgeschrieben)
{
    public static readonly InventurWertzahlen Leer = new(0m, 0m, 0m, 0, 0, 0, 0);
}

/// <summary>Wert je Position (eine Zeile je Position mit Differenz ungleich 0).</summary>
public sealed record InventurPositionsWert(
    int PositionId,
    int Differenz,
    decimal? Wert,
    bool Festgeschrieben,
    bool Gebucht);

/// <summary>
/// Die EINZIGE Bewertungsrechnung der Inventur. Reine Funktionen, kein IO. Festgeschrieben gewinnt
/// (Snapshot je Position), sonst der aktuelle EK. Ohne bewertbaren EK kein Wert (null), nie 0.
/// </summary>
public static class InventurBewertung
{
    /// <summary>Bewertbar = gepflegter EK-Netto groesser 0 und ungleich VK.</summary>
    public static bool IstBewertbar(ProduktPreisNetto preis)
        => preis is not null && preis.EkNetto is > 0 && preis.EkNetto != preis.VkNetto;

    /// <summary>Kommerzieller Wert: 2 Stellen kaufmaennisch gerundet.</summary>
    public static decimal Cent(decimal wert) => Math.Round(wert, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Once the stock is corrected, the booked difference wins over the counted one. Uncounted
    /// positions give null and are skipped during valuation.
    /// </summary>
    public static int? Differenz(InventurPosition? p)
        => p is null
            ? null
            : p.BestandKorrigiert && p.GebuchteDifferenz.HasValue
                ? p.GebuchteDifferenz
                : InventurZaehlRegeln.IstGezaehlt(p)
                    ? InventurZaehlRegeln.Differenz(p)
                    : null;

    /// <summary>
    /// A locked-in price above 0 always wins. Otherwise the current price applies only if it is
    /// valuable, so a missing or unusable current price gives null.
    /// </summary>
    public static decimal? EkNetto(decimal? festgeschrieben, ProduktPreisNetto? aktuell)
        => festgeschrieben is > 0m
            ? festgeschrieben
            : IstBewertbar(aktuell!) ? aktuell!.EkNetto : null;

    /// <summary>
    /// The value is rounded to cents away from zero, e.g. -3 × 1.255 = -3.765 becomes -3.77.
    /// </summary>
    public static decimal? Wert(int differenz, decimal? ekNetto)
        => ekNetto is null ? null : Cent(differenz * ekNetto.Value);

    /// <summary>
    /// Bewertet je Position. Eingabe Differenz je PositionId (inkl. 0), Festschreibung je PositionId,
    /// aktueller EK je Produkt. Ausgabe nur fuer Differenzen ungleich 0.
    /// </summary>
    public static List<InventurPositionsWert> JePosition(
        IEnumerable<InventurPosition> positionen,
        IReadOnlyDictionary<int, decimal> festgeschrieben,
        IReadOnlyDictionary<int, ProduktPreisNetto> preise)
    {
        var ergebnis = new List<InventurPositionsWert>();
        foreach (var p in positionen ?? Enumerable.Empty<InventurPosition>())
        {
            if (p is null) continue;
            var differenz = Differenz(p);
            if (differenz is null or 0) continue;
            // A locked-in price of 0 or less counts as not locked in.
            decimal? fest = festgeschrieben.TryGetValue(p.Id, out var f) && f > 0m ? f : null;
            ProduktPreisNetto? aktuell = preise.TryGetValue(p.ProduktId, out var a) ? a : null;
            var ekNetto = EkNetto(fest, aktuell);
            // The flag is set only when the locked-in price was actually used. Booked means the
            // stock was corrected.
            ergebnis.Add(new InventurPositionsWert(p.Id, differenz.Value, Wert(differenz.Value, ekNetto),
                fest.HasValue && ekNetto == fest.Value, p.BestandKorrigiert));
        }
        return ergebnis;
    }

    /// <summary>Summiert Positionswerte. Gibt es Positionen, aber keinen bewertbaren Wert, ist der Differenzwert null.</summary>
    public static InventurWertzahlen Summe(IEnumerable<InventurPositionsWert> werte)
    {
        var liste = werte?.ToList() ?? new List<InventurPositionsWert>();
        var bewertbar = liste.Where(w => w.Wert.HasValue).ToList();
        var ohneBewertung = liste.Count - bewertbar.Count;
        // The difference value is null only when positions exist and none of them has a value. An
        // empty list gives 0. Shortfall is negative.
        return new InventurWertzahlen(
            bewertbar.Count == 0 && ohneBewertung > 0 ? null : bewertbar.Sum(w => w.Wert!.Value),
            bewertbar.Where(w => w.Wert!.Value < 0m).Sum(w => w.Wert!.Value),
            bewertbar.Where(w => w.Wert!.Value > 0m).Sum(w => w.Wert!.Value),
            bewertbar.Count,
            ohneBewertung,
            bewertbar.Count(w => w.Festgeschrieben),
            liste.Count(w => w.Gebucht && !w.Festgeschrieben && w.Wert.HasValue));
    }

    /// <summary>
    /// Je Platz die massgebliche Sitzung (erste nicht-stornierte) mit dem Platz-Stand dahinter.
    /// Positionen zaehlen NUR fuer diese Sitzung; stornierte Sitzungen zaehlen nicht.
    /// </summary>
    public static Dictionary<int, InventurKampagnenPlatzStand> MassgeblicheSitzungen(InventurKampagnenStand stand)
    {
        var ergebnis = new Dictionary<int, InventurKampagnenPlatzStand>();
        foreach (var platz in stand.Plaetze)
        {
            // The first session in list order that is not cancelled is the valid one. Places with
            // only cancelled sessions drop out.
            var massgeblich = (platz.Sitzungen ?? Array.Empty<LagerplatzInventur>())
                .FirstOrDefault(a => a.Status != BribeRio.SharedModels.Enums.InventurStatus.Storniert);
            if (massgeblich is not null) ergebnis[massgeblich.Id] = platz;
        }
        return ergebnis;
    }

    /// <summary>Gesamtsumme, Summe je Regal und Positionswert je PositionId aus EINEM Stand.</summary>
    public static (InventurWertzahlen, Dictionary<InventurRegalSchluessel, InventurWertzahlen>, Dictionary<int, decimal?>)
        FuerStand(InventurKampagnenStand stand,
            IEnumerable<InventurPosition> positionen,
            IReadOnlyDictionary<int, decimal> festgeschrieben,
            IReadOnlyDictionary<int, ProduktPreisNetto> preise)
    {
        if (stand == null) throw new ArgumentNullException(nameof(stand));
        var platzJeSitzung = MassgeblicheSitzungen(stand);
        // Positions that belong to any other session of a place are ignored.
        var massgebliche = (positionen ?? Enumerable.Empty<InventurPosition>())
            .Where(p => p is not null && platzJeSitzung.ContainsKey(p.InventurId))
            .ToList();
        var werte = JePosition(massgebliche, festgeschrieben, preise);
        // Position ids must be unique here and in the result below, or ToDictionary throws.
        var regalJePosition = massgebliche.ToDictionary(p => p.Id, p => platzJeSitzung[p.InventurId].Regal);
        var proRegal = stand.Regale.ToDictionary(r => r.Schluessel, _ => new List<InventurPositionsWert>());
        foreach (var wert in werte)
        {
            // Values whose shelf is missing from the shelf list count only toward the overall
            // total.
            if (proRegal.TryGetValue(regalJePosition[wert.PositionId], out var liste)) liste.Add(wert);
        }
        return (Summe(werte),
            proRegal.ToDictionary(kv => kv.Key, kv => Summe(kv.Value)),
            werte.ToDictionary(w => w.PositionId, w => w.Wert));
    }
}
