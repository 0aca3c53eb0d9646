namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Gleicht „Menge × Stückpreis" mit dem Beleg-Gesamtbetrag ab, ohne die Menge still zu erfinden.
///
/// Diese Klasse erkennt die Stelle – sie <b>korrigiert nichts von allein</b>. Sie liefert nur einen
/// Vorschlag (<see cref="EinkaufMengenKorrektur"/>).
///
/// Gesucht wird nur eine <b>ganze</b> Zusatzmenge – kein zufälliger Dezimalbruch, der „stimmt".
/// Ohne eindeutige Lösung wird nichts vorgeschlagen.
/// </summary>
public static class EinkaufMengenAusGesamtbetrag
{
    /// <summary>Größte Korrektur, die für plausibel gehalten wird. Darüber liegt meist kein Versehen vor.</summary>
    public const int HoechstensZusaetzlich = 99;

    /// <summary>
    /// Zwei Cent fest plus ein halber Cent je Zeile (mindestens eine Zeile) – <b>ohne Obergrenze</b>.
    /// </summary>
    public static decimal RestToleranz(int zeilen)
        => 0.02m + 0.005m * Math.Max(1, zeilen);

    /// <summary>
    /// Toleranz für die Suche über Kreis-Zahlen: ein Prozent der Lücke, höchstens 50 Cent,
    /// aber nie weniger als <see cref="RestToleranz"/>.
    /// </summary>
    public static decimal KreisZahlToleranz(decimal luecke, int zeilen)
        => Math.Max(RestToleranz(zeilen), Math.Min(0.50m, Math.Abs(luecke) * 0.01m));

    /// <summary>
    /// Gap within five cents of the header total counts as matching, so no correction is searched
    /// for.
    /// </summary>
    public const decimal Toleranz = 0.05m;
    public const decimal MindestStueckpreis = 1.00m;

    /// <summary>
    /// Same as the three-argument overload without circled numbers, so only the unrestricted search
    /// runs.
    /// </summary>
    public static EinkaufMengenKorrektur? Finde(IReadOnlyList<EinkaufMengenZeile> zeilen, decimal? kopfBrutto)
        => Finde(zeilen, kopfBrutto, null);

    /// <param name="kreisZahlen">
    /// Ganze Zahlen, die im Bild mit Kreis stehen. Sie werden nur dann als Zielmenge zugelassen,
    /// wenn die Suche ohne Einschränkung keinen Vorschlag findet und keine Zeile sie schon als Menge führt.
    /// </param>
    public static EinkaufMengenKorrektur? Finde(
        IReadOnlyList<EinkaufMengenZeile> zeilen, decimal? kopfBrutto, IReadOnlyCollection<int>? kreisZahlen)
    {
        // No lines or no positive header total means there is nothing to reconcile against.
        if (zeilen is not { Count: > 0 } || kopfBrutto is not > 0m)
        {
            return null;
        }

        // Fehlt einer Zeile (außer Nebenkosten) der Stückpreis, lässt sich die Lücke nicht
        // einer Menge zuordnen.
        if (zeilen.Any(z => z is not null && z.Menge > 0m && z.StueckBrutto <= 0m && !IstNebenkosten(z.Bezeichnung)))
        {
            return null;
        }

        // Each line is rounded to cents before summing, matching how Zeile rounds the corrected
        // line, so before and after are comparable.
        decimal summe = zeilen.Where(z => z is not null).Sum(z => Zeile(z.Menge, z.StueckBrutto));
        decimal luecke = kopfBrutto.Value - summe;
        if (Math.Abs(luecke) <= Toleranz)
        {
            return null;
        }

        (EinkaufMengenKorrektur? fest, bool mehrdeutig) = Suche(zeilen, summe, kopfBrutto.Value, RestToleranz(zeilen.Count), Toleranz, null);
        // An ambiguous first pass returns null here and must not fall through to the
        // circled-number search, which could otherwise pick one of the competing answers.
        if (mehrdeutig || fest is not null)
        {
            return fest;
        }

        // Zweiter Versuch: nur Kreis-Zahlen, die noch keine Zeile erklärt, als Zielmenge zulassen –
        // dafür mit etwas weiterer Toleranz.
        List<int> noch = UnerklaerteKreisZahlen(zeilen, kreisZahlen);
        if (noch.Count == 0)
        {
            return null;
        }

        // Example: gap 30.00 over 4 lines gives max(0.04, min(0.50, 0.30)) = 0.30 for both the
        // rest and the final check.
        decimal ok = KreisZahlToleranz(luecke, zeilen.Count);
        return Suche(zeilen, summe, kopfBrutto.Value, ok, ok, noch).Item1;
    }

    /// <summary>
    /// Kreis-Zahlen, die nichts erklären: Jede, die schon als ganze Menge (2 bis
    /// <see cref="HoechstensZusaetzlich"/>) einer Zeile vorkommt, wird einmal entfernt.
    /// </summary>
    static List<int> UnerklaerteKreisZahlen(IReadOnlyList<EinkaufMengenZeile> zeilen, IReadOnlyCollection<int>? kreisZahlen)
    {
        // Works on a copy so the caller's collection is never changed; Remove drops only one
        // occurrence, so a duplicate circled number survives once per extra copy.
        List<int> noch = new(kreisZahlen ?? []);
        foreach (EinkaufMengenZeile zeile in zeilen)
        {
            // Fractional quantities and quantities outside 2..99 never cancel a circled number.
            if (zeile is not null && zeile.Menge == decimal.Truncate(zeile.Menge)
                && zeile.Menge >= 2 && zeile.Menge <= HoechstensZusaetzlich)
            {
                noch.Remove((int)zeile.Menge);
            }
        }

        return noch;
    }

    /// <summary>
    /// `mehrdeutig` = es gibt mehr als eine passende Lösung; dann wird keine gewählt.
    /// Zeilen unter <see cref="MindestStueckpreis"/> und Nebenkosten werden nicht bewertet.
    /// `nurMengen`: nur solche Zielmengen zulassen.
    /// </summary>
    static (EinkaufMengenKorrektur? Vorschlag, bool Mehrdeutig) Suche(
        IReadOnlyList<EinkaufMengenZeile> zeilen, decimal summe, decimal kopfBrutto,
        decimal rest, decimal toleranz, IReadOnlyCollection<int>? nurMengen)
    {
        decimal luecke = kopfBrutto - summe;
        // Positive gap means receipt exceeds the lines, so pieces are added; otherwise pieces are
        // removed.
        bool aufwaerts = luecke > 0;
        decimal pruefwert = Math.Abs(luecke);
        EinkaufMengenKorrektur? vorschlag = null;

        for (int i = 0; i < zeilen.Count; i++)
        {
            EinkaufMengenZeile zeile = zeilen[i];
            // Only positive whole quantities are candidates, keeping the suggested target a whole
            // number as well.
            if (zeile is null || zeile.Menge <= 0 || zeile.Menge != decimal.Truncate(zeile.Menge))
            {
                continue;
            }

            if (zeile.StueckBrutto < MindestStueckpreis || IstNebenkosten(zeile.Bezeichnung))
            {
                continue;
            }

            // Abwärts entfernt die Suche Stücke – ab Menge 1 ergäbe das 0 oder einen negativen Wert.
            if (!aufwaerts && zeile.Menge <= 1)
            {
                continue;
            }

            // Example: gap 12.60 at 4.20 per piece gives 3 extra pieces; the residual 0.00 must
            // then be within rest.
            decimal anteil = Math.Round(pruefwert / zeile.StueckBrutto, 0, MidpointRounding.AwayFromZero);
            // Upward corrections are capped at 99 extra pieces; downward ones must leave at least
            // one piece.
            decimal groesstens = aufwaerts ? HoechstensZusaetzlich : zeile.Menge - 1;
            if (anteil < 1 || anteil > groesstens || Math.Abs(pruefwert - anteil * zeile.StueckBrutto) > rest)
            {
                continue;
            }

            decimal ziel = aufwaerts ? zeile.Menge + anteil : zeile.Menge - anteil;
            // The cast is exact because ziel is a whole number of at most the line quantity plus
            // 99.
            if (nurMengen is not null && !nurMengen.Contains((int)ziel))
            {
                continue;
            }

            // Recomputes the total with the line replaced rather than adding anteil × price, so
            // cent rounding of the line matches the first sum.
            decimal nachher = summe - Zeile(zeile.Menge, zeile.StueckBrutto) + Zeile(ziel, zeile.StueckBrutto);
            if (Math.Abs(nachher - kopfBrutto) > toleranz)
            {
                continue;
            }

            if (vorschlag is not null)
            {
                // A second matching line aborts at once; the caller then suggests nothing.
                return (null, true);  // mehrere Lösungen → nichts vorschlagen
            }

            vorschlag = new EinkaufMengenKorrektur(i, zeile.Menge, ziel, zeile.Bezeichnung ?? "");
        }

        return (vorschlag, false);
    }

    static decimal Zeile(decimal menge, decimal stueckBrutto)
        => Math.Round(menge * stueckBrutto, 2, MidpointRounding.AwayFromZero);

    static bool IstNebenkosten(string bezeichnung)
    {
        // Null labels count as no ancillary cost; matching is on the lower-cased label as a plain
        // substring.
        string klein = (bezeichnung ?? "").ToLowerInvariant();
        return Nebenkosten.Any(wort => klein.Contains(wort, StringComparison.Ordinal));
    }

    static readonly string[] Nebenkosten =
        ["versand", "porto", "fracht", "lieferung", "rabatt", "gutschein", "coupon", "pfand",
         "gebühr", "gebuehr", "shipping", "discount"];
}
