using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Prüft, ob die von der KI angegebenen Preise tatsächlich im Belegtext vorkommen.
/// </summary>
public static class EinkaufPreisImText
{
    // Leerzeichen oder Apostroph als Tausendertrenner zwischen Ziffern: „1 240" bzw. „1'240" = 1240.
    static readonly Regex TausenderLuecke = new(@"(?<=\d)[\p{Zs}'’](?=\d{3}(?!\d))", RegexOptions.CultureInvariant);

    /// <summary>
    /// A number starts and ends with a digit; separators inside are kept so both the German and
    /// English readings can be tried.
    /// </summary>
    static readonly Regex Zahl = new(@"\d(?:[\d.,]*\d)?", RegexOptions.CultureInvariant);

    /// <summary>Alle im Text vorkommenden Betragswerte, zentgerundet.</summary>
    public static IReadOnlySet<decimal> Betraege(string? text)
    {
        // Null or empty text gives an empty set, so every line with a price is then reported.
        HashSet<decimal> ausgabe = [];
        if (string.IsNullOrEmpty(text))
        {
            return ausgabe;
        }

        // Ohne die Fassung ohne Trenner würde „1 240" nur als 1 und 240 gelesen.
        string[] quellen = [text, TausenderLuecke.Replace(text, "")];
        foreach (string quelle in quellen)
        {
            foreach (Match treffer in Zahl.Matches(quelle))
            {
                // Every reading that parses is kept; "1.240" therefore adds both 1240 and 1.24.
                string wert = treffer.Value;

                // Beide Lesarten merken – deutsches und englisches Zahlenformat.
                Merke(ausgabe, wert.Replace(".", "").Replace(',', '.'));  // deutsch
                // Parsing allows only a decimal point, so a reading with a second point, such as
                // "1.240.50", is simply not added.
                Merke(ausgabe, wert.Replace(",", ""));                     // englisch
            }
        }
        return ausgabe;
    }

    /// <summary>
    /// Preise der Zeilen, die im Belegtext nicht vorkommen.
    ///
    /// Als belegt gilt ein Stückpreis, wenn er selbst, Stückpreis × Menge oder ein Betrag, der durch
    /// die Menge geteilt den Stückpreis ergibt, im Text steht – für Brutto, für Netto und für Netto
    /// zuzüglich Umsatzsteuer (dort mit 1 Cent Spielraum).
    /// </summary>
    public static IReadOnlyList<EinkaufPreisOhneText> NichtImText(IReadOnlyList<EinkaufPreisZeile>? zeilen, string? text)
    {
        List<EinkaufPreisOhneText> ausgabe = [];
        if (zeilen is not { Count: > 0 })
        {
            return ausgabe;
        }

        IReadOnlySet<decimal> belegt = Betraege(text);
        for (int i = 0; i < zeilen.Count; i++)
        {
            EinkaufPreisZeile zeile = zeilen[i];
            if (zeile is null)
            {
                continue;
            }

            // A zero or missing gross price is treated as absent; signs are dropped so refund
            // lines compare by magnitude.
            decimal? brutto = zeile.StueckBrutto is decimal b && b != 0 ? Math.Abs(b) : null;
            decimal netto = Math.Abs(zeile.StueckNetto);

            // Ohne jeden Preis gibt es nichts zu prüfen.
            if (brutto is null && netto == 0)
            {
                continue;
            }

            // Gross, net, then net plus VAT are tried in order; the first hit counts as confirmed.
            if (brutto is { } brutt && Belegt(belegt, brutt, zeile.Menge))
            {
                continue;
            }

            if (netto > 0 && Belegt(belegt, netto, zeile.Menge))
            {
                continue;
            }

            // Computed gross from net and VAT rate may differ from the printed value by rounding,
            // hence the one-cent margin.
            if (netto > 0 && BelegtAufDenCent(belegt, netto * (1m + zeile.MwstSatz / 100m), zeile.Menge))
            {
                continue;
            }

            // Der angezeigte Preis (Brutto wenn vorhanden, sonst Netto) steht nirgendwo im Text.
            ausgabe.Add(new EinkaufPreisOhneText(i, zeile.Bezeichnung ?? "", brutto ?? netto));
        }
        return ausgabe;
    }

    /// <summary>
    /// Division by quantity runs only above one, so a quantity of zero or one never divides.
    /// </summary>
    static bool Belegt(IReadOnlySet<decimal> betraege, decimal stueck, decimal menge) =>
        betraege.Contains(Cent(stueck))
        || (menge > 0 && betraege.Contains(Cent(stueck * menge)))
        || (menge > 1 && betraege.Any(betrag => Cent(betrag / menge) == Cent(stueck)));

    /// <summary>Wie <see cref="Belegt"/>, mit einem Cent Spielraum nach oben und unten.</summary>
    static bool BelegtAufDenCent(IReadOnlySet<decimal> betraege, decimal stueck, decimal menge) =>
        Belegt(betraege, stueck, menge)
        || Belegt(betraege, stueck - 0.01m, menge)
        || Belegt(betraege, stueck + 0.01m, menge);

    /// <summary>
    /// AwayFromZero rounding, so 2.345 becomes 2.35 rather than 2.34.
    /// </summary>
    static decimal Cent(decimal betrag) => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);

    static void Merke(HashSet<decimal> betraege, string zahl)
    {
        if (decimal.TryParse(zahl, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out decimal wert))
        {
            betraege.Add(Cent(wert));
        }
    }
}
