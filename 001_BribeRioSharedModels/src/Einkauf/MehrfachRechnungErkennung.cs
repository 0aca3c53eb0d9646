using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Eine im PDF erkannte Rechnung.</summary>
public sealed class ErkannteRechnung
{
    /// <summary>Im Beleg angegebene Rechnungs-Nummer.</summary>
    public string Rechnungsnummer { get; init; } = "";

    /// <summary>„Verkauft von"-Zeile des Belegs, leer wenn er keine traegt.</summary>
    public string Verkaeufer { get; init; } = "";

    /// <summary>Belegsumme: Zahlbetrag vor Rechnungsbetrag vor Gesamtbetrag vor Gesamtpreis.</summary>
    public decimal? Brutto { get; init; }

    /// <summary>Erste Seite im PDF, von eins an gezaehlt.</summary>
    public int SeiteVon { get; init; }

    /// <summary>Letzte Seite im PDF, von eins an gezaehlt und eingeschlossen.</summary>
    public int SeiteBis { get; init; }

    /// <summary>
    /// SeiteBis is inclusive, so pages 3 to 5 count as 3.
    /// </summary>
    public int Seitenanzahl => SeiteBis - SeiteVon + 1;
}

/// <summary>
/// Erkennt in den Seitentexten eines PDF, welche Rechnungen es enthaelt, und grenzt sie nach Seiten ab.
/// Eine Folgeseite ohne eigene Rechnungsnummer zaehlt zur vorhergehenden Rechnung.
/// </summary>
public static class MehrfachRechnungErkennung
{
    // „Rechnungs-Nr." und „Rechnungsnummer" kommen beide vor; das Merkmal ist „Rechnungs" gefolgt von
    // Nummer oder Nr., nicht die Schreibung.
    private static readonly Regex NummerMuster = new(
        @"(?i:Rechnungs-?\s?(?:nummer|nr\.?))\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/]{2,})",
        RegexOptions.Compiled);

    // „Verkauft von ..." - bis zum Zeilenende.
    private static readonly Regex VerkaeuferMuster = new(
        @"(?i:Verkauft\s+von)\s*:?\s*(.+)",
        RegexOptions.Compiled);

    // Zahlbetrag vor Rechnungsbetrag vor Gesamtbetrag vor Gesamtpreis.
    private static readonly Regex BetragMuster = new(
        @"(?i:(Zahlbetrag|Rechnungsbetrag|Gesamtbetrag|Gesamtpreis))\s*:?\s*([0-9][0-9.\s]*,[0-9]{2})",
        RegexOptions.Compiled);

    /// <returns>Die erkannten Rechnungen in Reihenfolge ihrer ersten Seite. Eine Seite ohne eigene
    /// Rechnungsnummer wird der zuletzt begonnenen Rechnung zugeordnet.</returns>
    public static IReadOnlyList<ErkannteRechnung> Finde(IReadOnlyList<string> seitenTexte)
    {
        var ergebnis = new List<ErkannteRechnung>();
        if (seitenTexte is null || seitenTexte.Count == 0) return ergebnis;

        var im = new List<Zwischenstand>();
        Zwischenstand? aktuell = null;

        for (var i = 0; i < seitenTexte.Count; i++)
        {
            var seite = seitenTexte[i] ?? "";
            var seitenNr = i + 1;
            var nummer = LiesNummer(seite);

            // A new invoice starts only when the number differs from the current one, ignoring
            // case. A repeated header on a continuation page extends it. A number that reappears
            // after another starts a separate entry.
            if (nummer.Length > 0 && (aktuell is null || !string.Equals(nummer, aktuell.Nummer, StringComparison.OrdinalIgnoreCase)))
            {
                // The first invoice is stretched back to page 1, so the page ranges cover every
                // page from the start.
                aktuell = new Zwischenstand { Nummer = nummer, Von = im.Count == 0 ? 1 : seitenNr, Bis = seitenNr };
                im.Add(aktuell);
            }
            else if (aktuell is not null)
            {
                aktuell.Bis = seitenNr;
            }
            // Seiten vor dem ersten Rechnungskopf zaehlen zur ersten Rechnung, werden aber nicht ausgelesen.

            if (aktuell is null) continue;

            // The first seller line found within the invoice wins.
            if (aktuell.Verkaeufer.Length == 0)
                aktuell.Verkaeufer = LiesVerkaeufer(seite);

            var (brutto, rang) = LiesBetrag(seite);
            // A lower rank replaces the value. An equal rank keeps the amount from the earlier
            // page.
            if (brutto is not null && rang < aktuell.BruttoRang)
            {
                aktuell.Brutto = brutto;
                aktuell.BruttoRang = rang;
            }
        }

        foreach (var n in im)
            ergebnis.Add(new ErkannteRechnung
            {
                Rechnungsnummer = n.Nummer,
                Verkaeufer = n.Verkaeufer,
                Brutto = n.Brutto,
                SeiteVon = n.Von,
                SeiteBis = n.Bis
            });

        return ergebnis;
    }

    /// <summary>Mehr als eine Rechnung im PDF.</summary>
    public static bool IstSammelbeleg(IReadOnlyList<ErkannteRechnung> rechnungen)
        => rechnungen is not null && rechnungen.Count > 1;

    private static string LiesNummer(string seite)
    {
        foreach (Match m in NummerMuster.Matches(seite))
        {
            // The character class also admits "-" and "/", so only trailing punctuation outside it
            // is stripped here.
            var wert = m.Groups[1].Value.Trim().TrimEnd('.', ',', ';', ':');
            // Reinen Buchstabenkuerzeln ohne Ziffer ist nicht zu trauen.
            if (wert.Length >= 3 && HatZiffer(wert)) return wert;
        }
        return "";
    }

    private static bool HatZiffer(string wert)
    {
        foreach (var c in wert)
            if (c is >= '0' and <= '9') return true;
        return false;
    }

    private static string LiesVerkaeufer(string seite)
    {
        var m = VerkaeuferMuster.Match(seite);
        if (!m.Success) return "";
        var wert = m.Groups[1].Value.Trim();
        // "." in the pattern stops at "\n" but not at "\r", so a CRLF line end is cut off here.
        var ende = wert.IndexOfAny(['\r', '\n']);
        if (ende >= 0) wert = wert[..ende].Trim();
        return wert;
    }

    private static (decimal? Betrag, int Rang) LiesBetrag(string seite)
    {
        decimal? bester = null;
        var rang = int.MaxValue;
        foreach (Match m in BetragMuster.Matches(seite))
        {
            var r = Rang(m.Groups[1].Value);
            // Labels of equal or worse rank are skipped, so the first amount of the best label on
            // the page wins.
            if (r >= rang) continue;
            // Spaces and thousands dots are removed before parsing with German culture. For
            // example, "1.234,56" becomes 1234.56.
            if (decimal.TryParse(
                    m.Groups[2].Value.Replace(" ", "").Replace(".", ""),
                    NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out var wert))
            {
                bester = wert;
                rang = r;
            }
        }
        return (bester, rang);
    }

    /// <summary>
    /// Gesamtpreis falls into the default rank 3.
    /// </summary>
    private static int Rang(string etikett) => etikett.ToLowerInvariant() switch
    {
        "zahlbetrag" => 0,
        "rechnungsbetrag" => 1,
        "gesamtbetrag" => 2,
        _ => 3
    };

    private sealed class Zwischenstand
    {
        public string Nummer { get; init; } = "";
        public string Verkaeufer { get; set; } = "";
        public decimal? Brutto { get; set; }
        /// <summary>
        /// int.MaxValue means no amount found yet, so any parsed amount replaces it.
        /// </summary>
        public int BruttoRang { get; set; } = int.MaxValue;
        public int Von { get; init; }
        public int Bis { get; set; }
    }
}
