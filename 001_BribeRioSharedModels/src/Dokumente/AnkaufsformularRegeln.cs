using System.Text;

namespace BribeRio.SharedModels.Dokumente;

/// <summary>
/// Regeln und Umrechnungen für den Ankaufsbeleg: deutsche Zahlendarstellung,
/// Betrag in Ziffern und in Worten sowie die Übernahme der Positionen in
/// Artikelzeilen.
/// </summary>
public static class AnkaufsformularRegeln
{
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Höchster Betrag, der in Worten ausgeschrieben wird; darüber wird der
    /// Betrag in Ziffern gesetzt.
    /// </summary>
    private const long GroessterBetragInWorten = 999_999_999_999L;

    /// <summary>
    /// Betrag in Ziffern im deutschen Format: Tausenderpunkte, Komma vor den
    /// Cent, immer zwei Stellen, Leerzeichen vor dem Währungszeichen.
    /// </summary>
    public static string BetragInZahlen(decimal betrag)
        => $"{AufCent(betrag).ToString("N2", De)} €";

    /// <summary>
    /// Betrag in Worten, gefolgt von <c>Euro</c> statt <c>€</c>; Cent werden
    /// mit „und … Cent" angehängt.
    /// </summary>
    public static string BetragInWorten(decimal betrag)
    {
        var zahl = AufCent(betrag);
        // The sign is written as a "minus " prefix. The words are built from the absolute value,
        // since Zahlwort only handles non-negative numbers.
        var negativ = zahl < 0;
        var absolut = Math.Abs(zahl);
        var ganze = Math.Truncate(absolut);
        // AufCent leaves at most two decimals, so this product is a whole number. For example,
        // 12.345 rounds to 12.35 and gives 35 cent.
        var cent = (int)((absolut - ganze) * 100);

        var ergebnis = new StringBuilder();
        if (negativ)
            ergebnis.Append("minus ");
        // Zahlwort covers at most 999 billions. Larger amounts fall back to de-DE digits, so the
        // cast to long below never sees a value beyond that limit.
        if (ganze > GroessterBetragInWorten)
            ergebnis.Append(ganze.ToString("N0", De));
        else
            ergebnis.Append(VorNomen(Zahlwort((long)ganze)));
        ergebnis.Append(" Euro");
        // Zero cent adds nothing, so 5.00 becomes "fünf Euro".
        if (cent > 0)
            ergebnis.Append(" und ").Append(VorNomen(Zahlwort(cent))).Append(" Cent");
        return ergebnis.ToString();
    }

    /// <summary>
    /// Artikelzeilen aus den Positionen des Vorgangs, ohne Leerzeilen und
    /// ohne Versand.
    /// </summary>
    public static List<AnkaufArtikelSnapshot> ArtikelAusPositionen(IEnumerable<Produkt>? positionen)
    {
        if (positionen == null)
            return [];

        return positionen
            .ExcludeLeerzeilen()
            .ExcludeVersand()
            .Select(p => new AnkaufArtikelSnapshot
            {
                Hersteller = Sauber(p.Hersteller),
                Bezeichnung = BezeichnungMitHerstellerNummer(p),
                Stueckzahl = p.SelectedAnzahl.ToString("0.##", De),
                Zustand = Sauber(p.Zustand),
                Seriennummer = Sauber(p.Seriennummer),
            })
            .ToList();
    }

    /// <summary>
    /// Artikelmenge über alle Zeilen mit Stückzahlangabe, leer, wenn keine Zeile
    /// eine Zahl trägt, im deutschen Zahlenformat.
    /// </summary>
    public static string Gesamtmenge(IEnumerable<AnkaufArtikelSnapshot>? artikel)
    {
        decimal summe = 0;
        var eingetragen = false;
        foreach (var a in artikel ?? Enumerable.Empty<AnkaufArtikelSnapshot>())
        {
            // Null entries, null or blank quantities and non-numeric text are skipped. de-DE with
            // NumberStyles.Number accepts "1.234,5".
            if (decimal.TryParse(a?.Stueckzahl?.Trim(), System.Globalization.NumberStyles.Number, De, out var menge))
            {
                summe += menge;
                eingetragen = true;
            }
        }

        // An empty string instead of "0" tells "no quantity given" apart from a real total of
        // zero.
        return eingetragen ? summe.ToString("0.##", De) : string.Empty;
    }

    /// <summary>
    /// Gewerblicher Verkäufer, erkennbar an Firmenname-Zusatz oder USt-IdNr.
    /// in den Kundendaten.
    /// </summary>
    public static bool IstGewerblicherVerkaeufer(Kunde? kunde)
        => kunde != null
           && (!string.IsNullOrWhiteSpace(kunde.FirmaNameZusatz)
               || !string.IsNullOrWhiteSpace(kunde.UstIdNr)
               || !string.IsNullOrWhiteSpace(kunde.UmsatzsteuerID));

    /// <summary>
    /// Ort abgesetzt vom Datum (<c>Essen, 10.07.2025</c>); ohne Ortsangabe das
    /// Datum allein.
    /// </summary>
    public static string OrtUndDatum(string? ort, DateTime datum)
    {
        var tag = datum.ToString("dd.MM.yyyy", De);
        var stadt = Sauber(ort);
        // A blank or missing place gives the date alone, without a leading comma.
        return stadt.Length > 0 ? $"{stadt}, {tag}" : tag;
    }

    // --- Betragsumrechnung -------------------------------------------------

    private static decimal AufCent(decimal betrag)
        => Math.Round(betrag, 2, MidpointRounding.AwayFromZero);

    private static readonly string[] Einer =
    [
        "null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht",
        "neun", "zehn", "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn",
        "sechzehn", "siebzehn", "achtzehn", "neunzehn",
    ];

    private static readonly string[] Zehner =
    [
        "", "", "zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig", "siebzig",
        "achtzig", "neunzig",
    ];

    private static string Sauber(string? wert) => string.IsNullOrWhiteSpace(wert) ? string.Empty : wert.Trim();

    /// <summary>
    /// Bezeichnung vor der Herstellerteilenummer, fehlt die Bezeichnung, die
    /// Artikelnummer. Was schon abgebildet ist, kommt nicht ein zweites Mal.
    /// </summary>
    private static string BezeichnungMitHerstellerNummer(Produkt p)
    {
        var bezeichnung = Sauber(p.Bezeichnung);
        if (bezeichnung.Length == 0)
            bezeichnung = Sauber(p.ArtikelNr);

        var nummer = Sauber(p.HerstellerNummer);
        // The comparison ignores case, so a part number already inside the description is not
        // appended a second time.
        if (nummer.Length == 0 || bezeichnung.Contains(nummer, StringComparison.OrdinalIgnoreCase))
            return bezeichnung;
        // With no description and no article number, the part number stands alone without a
        // separator.
        return bezeichnung.Length == 0 ? nummer : $"{bezeichnung} · {nummer}";
    }

    /// <summary>
    /// Vor einem Nomen oder in einer Zusammensetzung wird „eins" zu „ein".
    /// </summary>
    private static string VorNomen(string zahlwort)
        => zahlwort.EndsWith("eins", StringComparison.Ordinal)
            ? zahlwort[..^1]
            : zahlwort;

    /// <summary>
    /// Umrechnung einer ganzen Zahl in deutsche Zahlwörter.
    /// </summary>
    private static string Zahlwort(long zahl)
    {
        if (zahl == 0)
            return Einer[0];

        // Every group runs 0-999. For example, 2_001_000_021 splits into 2 billions, 1 million, 0
        // thousands and 21.
        var milliarden = zahl / 1_000_000_000;
        var millionen = zahl / 1_000_000 % 1000;
        var tausend = zahl / 1000 % 1000;
        var rest = zahl % 1000;

        var teile = new List<string>();
        if (milliarden > 0)
            teile.Add(milliarden == 1 ? "eine Milliarde" : $"{VorNomen(UnterTausend(milliarden))} Milliarden");
        if (millionen > 0)
            teile.Add(millionen == 1 ? "eine Million" : $"{VorNomen(UnterTausend(millionen))} Millionen");
        var tausender = new StringBuilder();
        // "eins" becomes "ein" in the compound, so 1000 reads "eintausend".
        if (tausend > 0)
            tausender.Append(VorNomen(UnterTausend(tausend))).Append("tausend");
        if (rest > 0)
            tausender.Append(UnterTausend(rest));    // endet auf „eins", steht aber vor keinem Nomen
        if (tausender.Length > 0)
            teile.Add(tausender.ToString());
        return string.Join(" ", teile);
    }

    /// <summary>Zahlwort für 0-999.</summary>
    private static string UnterTausend(long zahl)
    {
        var ergebnis = new StringBuilder();
        var hunderter = zahl / 100;
        var rest = zahl % 100;
        // Only 1-9 can occur here, and 1 becomes "ein" before "hundert".
        if (hunderter > 0)
            ergebnis.Append(VorNomen(Einer[hunderter])).Append("hundert");
        if (rest > 0)
        {
            // 10-19 are single words in the table and cannot be split into unit and tens.
            if (rest < 20)
            {
                ergebnis.Append(Einer[rest]);
            }
            else
            {
                var einer = rest % 10;
                if (einer > 0)
                    ergebnis.Append(VorNomen(Einer[einer])).Append("und");
                ergebnis.Append(Zehner[rest / 10]);
            }
        }
        return ergebnis.ToString();
    }
}
