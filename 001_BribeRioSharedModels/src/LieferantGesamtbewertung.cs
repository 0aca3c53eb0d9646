namespace BribeRio.SharedModels;

/// <summary>
/// Fünf-Sterne-Bewertung eines Lieferanten, berechnet aus den vorhandenen
/// <see cref="LieferantenBewertung"/>-Zeilen.
/// </summary>
/// <remarks>
/// <para>
/// Verdichtet die Einzelbewertungen je Lieferant (<c>GesamtScore</c> sowie die Kriterien
/// Lieferzeit, Qualität, Preis und Kommunikation) zu Mittelwerten und einer Sterneanzahl.
/// </para>
/// <para>
/// Berechnung: arithmetisches Mittel der Gesamtscores (bei mehreren Bewertungen derselben
/// Bestellung zählt nur die jüngste), separat je Kriterium und gesamt auf eine Nachkommastelle
/// gerundet. Anzeige: die auf eine ganze Zahl gerundete Gesamtnote (Mittelwerte aufgerundet),
/// begrenzt auf 0…<see cref="HoechsteNote"/>.
/// </para>
/// </remarks>
public sealed class LieferantGesamtbewertung
{
    /// <summary>Höchste vergebene Note (Sterne-Anzeige).</summary>
    public const int HoechsteNote = 5;

    /// <summary>Kein vorhandenes Bewertungsobjekt: leere, neutrale Darstellung.</summary>
    public static LieferantGesamtbewertung Leer { get; } = new LieferantGesamtbewertung();

    /// <summary>
    /// Instances come only from Aus or Leer, so the init-only properties are set in one place.
    /// </summary>
    private LieferantGesamtbewertung()
    {
    }

    /// <summary>Anzahl der einbezogenen Bewertungen (nur Sätze mit Gesamtscore &gt; 0).</summary>
    public int Anzahl { get; private init; }

    /// <summary>Anzahl der Bewertungen mit Bestellbezug.</summary>
    public int AnzahlMitBestellung { get; private init; }

    /// <summary>Mittlerer Gesamtscore (1,0 … 5,0; 0,0 ohne Bewertung).</summary>
    public decimal Gesamtnote { get; private init; }

    /// <summary>Mittlere Kriteriennote Lieferzeit (0-Werte außer Acht gelassen).</summary>
    public decimal Lieferzeit { get; private init; }

    /// <summary>Mittlere Kriteriennote Qualität (0-Werte außer Acht gelassen).</summary>
    public decimal Qualitaet { get; private init; }

    /// <summary>Mittlere Kriteriennote Preis (0-Werte außer Acht gelassen).</summary>
    public decimal Preis { get; private init; }

    /// <summary>Mittlere Kriteriennote Kommunikation (0-Werte außer Acht gelassen).</summary>
    public decimal Kommunikation { get; private init; }

    /// <summary>Datum der jüngsten einbezogenen Bewertung; <see langword="null"/> ohne Bewertung.</summary>
    public DateTime? ZuletztBewertetAm { get; private init; }

    /// <summary>Liegt überhaupt mindestens eine auswertbare Bewertung vor?</summary>
    public bool HatBewertung => Anzahl > 0 && Gesamtnote > 0m;

    /// <summary>Anzahl der in der Zeilen-Darstellung als gefüllt zu zeichnenden Sterne (0…<see cref="HoechsteNote"/>).</summary>
    public int SterneGefuellt =>
        Gesamtnote <= 0m
            ? 0
            : (int)Math.Clamp(Math.Round(Gesamtnote, MidpointRounding.AwayFromZero), 0m, HoechsteNote);

    /// <summary>
    /// Verdichtet die Bewertungen eines Lieferanten. Sätze ohne Gesamtscore &gt; 0 bleiben
    /// unberücksichtigt; mehrere Bewertungen derselben Bestellung zählen nur mit der jüngsten.
    /// <see langword="null"/> ergibt <see cref="Leer"/>.
    /// </summary>
    public static LieferantGesamtbewertung Aus(IEnumerable<LieferantenBewertung> bewertungen)
    {
        if (bewertungen == null)
        {
            return Leer;
        }

        // Null entries and ratings whose total score is 0 or negative are left out of every
        // figure, including the criterion means.
        List<LieferantenBewertung> auswertbare = bewertungen
            .Where(b => b != null && b.GesamtScore > 0m)
            .ToList();
        // If nothing usable remains, the shared empty instance is returned rather than an object
        // with all zeros.
        if (auswertbare.Count == 0)
        {
            return Leer;
        }

        // Pro Bestellung nur die jüngste Zeile.
        auswertbare = auswertbare
            .Where(b => b.BestellungId is > 0)
            .GroupBy(b => b.BestellungId!.Value)
            .Select(g => g.OrderByDescending(b => b.LetzteBewertungAm)
                          .ThenByDescending(b => b.Id)
                          .First())
            .Concat(auswertbare.Where(b => !(b.BestellungId is > 0)))
            .ToList();

        // The counts here are taken after the per-order reduction. Ratings without an order
        // reference all count. Within one order, equal dates are decided by the higher Id.
        return new LieferantGesamtbewertung
        {
            Anzahl = auswertbare.Count,
            AnzahlMitBestellung = auswertbare.Count(b => b.BestellungId is > 0),
            Gesamtnote = Mittel(auswertbare.Select(b => b.GesamtScore)),
            Lieferzeit = MittelKriterium(auswertbare, b => b.BewertungLieferzeit),
            Qualitaet = MittelKriterium(auswertbare, b => b.BewertungQualitaet),
            Preis = MittelKriterium(auswertbare, b => b.BewertungPreis),
            Kommunikation = MittelKriterium(auswertbare, b => b.BewertungKommunikation),
            ZuletztBewertetAm = Juengste(auswertbare)
        };
    }

    private static DateTime? Juengste(IEnumerable<LieferantenBewertung> bewertungen)
    {
        DateTime? juengste = null;
        foreach (var datum in bewertungen.Select(b => b.LetzteBewertungAm))
        {
            // An unset date (DateTime default) is skipped, so ZuletztBewertetAm stays null when
            // every included rating lacks a date.
            if (datum == default)
            {
                continue;
            }
            if (juengste == null || datum > juengste.Value)
            {
                juengste = datum;
            }
        }
        return juengste;
    }

    /// <summary>
    /// Criterion values of 0 or less are dropped before averaging, so a criterion mean can rest on
    /// fewer ratings than Anzahl. If no rating has the criterion set, the result is 0.
    /// </summary>
    private static decimal MittelKriterium(IEnumerable<LieferantenBewertung> bewertungen,
        Func<LieferantenBewertung, int> note) =>
        Mittel(bewertungen.Select(note).Where(n => n > 0).Select(n => (decimal)n));

    /// <summary>
    /// Materialised once so that Count and Sum read the same values. An empty input yields 0, which
    /// HatBewertung and SterneGefuellt treat as no rating.
    /// </summary>
    private static decimal Mittel(IEnumerable<decimal> werte)
    {
        List<decimal> liste = werte.ToList();
        // Math.Round without a mode rounds half to even, so a mean of exactly 4.25 becomes 4.2.
        // Scores 4, 5 and 5 give 14 / 3 = 4.666… and round to 4.7.
        return liste.Count == 0
            ? 0m
            : Math.Round(liste.Sum() / liste.Count, 1);
    }
}
