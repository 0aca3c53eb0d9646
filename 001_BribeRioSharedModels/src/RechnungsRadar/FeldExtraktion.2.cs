/*
 * Pulls invoice number, date, amount, currency and supplier out of plain attachment text, or hands
 * text that begins with '<' to XmlRechnungsLeser. Lies runs separate scanners over the same text:
 * Betraege yields every decimal number with a currency taken from its surroundings and a rank
 * taken from the label before it, and the highest rank wins, then the largest absolute value.
 * Nummer, Datum and Lieferant each apply their own patterns, and Datum settles slash-date order
 * from evidence across the whole document. WaehleLieferant picks a supplier name from several
 * sources the caller already has. All class-level patterns share one option set and a two-second
 * match timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Deterministisches Auslesen der Standardfelder aus der Textrepräsentation eines
/// PDF-/Bild-Anhangs. Bewusst konservativ: nur eindeutig erkennbare Feldwerte, kein Raten.
/// </summary>
public static class FeldExtraktion
{
    /// <summary>
    /// Case-insensitive and culture-invariant, so labels match in any casing whatever the thread
    /// culture; compiled because the patterns are static and reused on every call.
    /// </summary>
    private const RegexOptions Optionen = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
    /// <summary>
    /// A match running longer than this throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Every class-level pattern is built here and so shares the options and timeout; the inline
    /// Regex calls inside the methods use the static API and do not get this timeout.
    /// </summary>
    private static Regex Neu(string muster) => new(muster, Optionen, Zeitlimit);

    /// <summary>
    /// A label in German, English, French or Dutch, then an optional dot, colon or '#', then a
    /// value that starts with a letter or digit and runs on for 1 to 40 more letters, digits, '-',
    /// '/' or '_'; "Invoice No.: RE-17/A" yields "RE-17/A".
    /// </summary>
    private static readonly Regex NummerMuster = Neu(@"(?:rechnung(?:s)?[\s\-]*(?:nummer|nr)|invoice\s*(?:number|no|id|reference)|facture\s*(?:num[eé]ro|n[°ºo]|nr)|factuur\s*(?:nummer|nr)|receipt\s*(?:number|no|id)|beleg[\s\-]*nr)\.?\s*[:#]?\s*(?<wert>[A-Za-z0-9][A-Za-z0-9\-/_]{1,40})");

    /// <summary>
    /// Zahl mit Dezimalteil am Wortrand. Trennzeichen (Punkt/Komma/Leerzeichen,
    /// auch geschützt) muss mit genau zwei Ziffern enden.
    /// </summary>
    private static readonly Regex ZahlMuster = Neu(@"(?<![\d.,])(?<wert>[-+]?(?:\d{1,3}(?:[., '\u00a0\u202f]\d{3})+|\d+)[.,]\d{2})(?!\d|[.,]\d)");

    /// <summary>
    /// Covers ISO dates, day-month-year with '.', '-' or '/', "5 March 2024" and "March 5, 2024";
    /// the digit lookarounds stop matches inside longer numbers.
    /// </summary>
    private static readonly Regex DatumMuster = Neu(@"(?<!\d)(?:\d{4}-\d{1,2}-\d{1,2}|\d{1,2}[.\-/]\d{1,2}[.\-/]\d{4}|\d{1,2}\s+[\p{L}]{3,12}\.?\s+\d{4}|[\p{L}]{3,12}\s+\d{1,2},?\s+\d{4})(?!\d)");

    /// <summary>
    /// The $ anchor means a label only counts when it ends the context window, directly before the
    /// date with at most a colon and spaces between them.
    /// </summary>
    private static readonly Regex DatumLabelMuster = Neu(@"(?:rechnungsdatum|belegdatum|invoice\s*date|date\s*of\s*issue|date\s*de\s*facture|factuurdatum|\bdatum)\s*:?\s*$");

    /// <summary>
    /// Rang is 100 for gross totals, 90 for generic totals, 0 for unlabelled numbers and -1 for net
    /// or subtotal lines.
    /// </summary>
    private sealed record GefundenerBetrag(decimal Wert, string? Waehrung, int Rang);

    private static readonly Regex RechtsformMuster = Neu(@"\b(?:gmbh|ag|kg|ohg|ug|se|gbr|mbh|kgaa|ltd|limited|inc|llc)\b|\b(?:e\.k\.|b\.v\.|s\.a\.)");

    /// <summary>
    /// Shared currency alternation; NaheWaehrung and EindeutigeWaehrung repeat it inline.
    /// </summary>
    private const string WaehrungsMuster = @"(?:EUR|USD|GBP|CHF|CAD|AUD|JPY|SEK|NOK|DKK|PLN|CZK|€|\$|£)";

    public static RechnungsFelder Lies(string text)
    {
        var felder = new RechnungsFelder();
        if (string.IsNullOrWhiteSpace(text)) return felder;

        // After the BOM and whitespace are skipped, a leading '<' means the text is XML, and the
        // XML reader's fields replace the regex scan.
        if (text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'))
            return XmlRechnungsLeser.Lies(text).Felder;

        // "Subtotal 100,00 €" and "Gesamtbetrag 119,00 €" rank -1 and 100, so 119.00 wins.
        var beste = Betraege(text)
            .OrderByDescending(b => b.Rang).ThenByDescending(b => Math.Abs(b.Wert))
            .FirstOrDefault();
        // When the winning amount has no currency, or no amount was found, the currency falls back
        // to the single one named anywhere in the text.
        return new RechnungsFelder
        {
            RechnungsNr = Nummer(text),
            RechnungsDatum = Datum(text),
            Betrag = beste?.Wert,
            Waehrung = beste?.Waehrung ?? EindeutigeWaehrung(text),
            Lieferant = Lieferant(text),
        };
    }

    /// <summary>
    /// Tests the given amount against every candidate of any rank, so a net or subtotal figure
    /// counts too.
    /// </summary>
    public static bool BetragKommtVor(string text, decimal betrag)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // For XML only the reader's single Betrag is compared.
        if (text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'))
            return XmlRechnungsLeser.Lies(text).Felder.Betrag == betrag;
        return Betraege(text).Any(b => b.Wert == betrag);
    }

    /// <summary>
    /// Wählt den Namen des Rechnungsstellers in der Reihenfolge XML, KI, Absendername, Regel.
    /// No-Reply-Namen werden übersprungen, doppelte Rechtsformen zusammengefasst. Fehlt ein Name,
    /// bleibt die Domäne der Absenderadresse.
    /// </summary>
    public static string? WaehleLieferant(string? xml, string? ki, string? absenderName,
        string? regel, string? absenderAdresse)
    {
        foreach (var kandidat in new[] { xml, ki, absenderName, regel })
        {
            if (string.IsNullOrWhiteSpace(kandidat)) continue;
            var normalisiert = Regex.Replace(kandidat.Trim(), @"\s+", " ");
            // The whole collapsed name must be a no-reply form; a name that merely contains
            // "noreply" is kept.
            if (Regex.IsMatch(normalisiert,
                    @"^(?:no[\s._-]?reply|do[\s._-]?not[\s._-]?reply|noreply@\S+)$",
                    Optionen)) continue;
            // Eine technische Mailsystem-Verdoppelung ist kein kaufmännischer Kundenname.
            normalisiert = Regex.Replace(normalisiert,
                @"\b(gmbh|ag|kg|ug|ltd|inc|llc)(?:\s+\1)+\b", "$1", Optionen);
            return normalisiert;
        }
        var adresse = absenderAdresse?.Trim().TrimEnd('>');
        var at = adresse?.LastIndexOf('@') ?? -1;
        return at < 0 || at >= adresse!.Length - 1 ? null : adresse[(at + 1)..].ToLowerInvariant();
    }

    private static IEnumerable<GefundenerBetrag> Betraege(string text)
    {
        foreach (Match treffer in ZahlMuster.Matches(text))
        {
            var rohwert = treffer.Groups["wert"].Value;
            // Up to 80 characters before the number give label and currency context, and up to 12
            // after give currency context.
            var vor = text[Math.Max(0, treffer.Index - 80)..treffer.Index];
            var nach = text[(treffer.Index + treffer.Length)..Math.Min(text.Length, treffer.Index + treffer.Length + 12)];
            var waehrung = NaheWaehrung(vor, nach);
            // A currency right before the number is cut off, so "Total EUR 12,00" still ends with
            // the label "Total".
            var labelText = Regex.Replace(vor, WaehrungsMuster + @"\s*$", "", Optionen)
                .TrimEnd(' ', ':', '\t');
            // Net and subtotal labels are tested first so they never fall into the generic total
            // rule, and gross labels beat the plain "total" pattern.
            var rang = Regex.IsMatch(labelText,
                    @"(?:sub\s*total|total\s+(?:excluding\s+tax|excl\.?\s*(?:tax|vat))|netto(?:betrag)?|net\s*(?:total|amount))\s*$",
                    Optionen) ? -1
                : Regex.IsMatch(labelText,
                    @"(?:gesamtbetrag|gesamtsumme|rechnungsbetrag|endbetrag|bruttobetrag|brutto|grand\s*total|montant\s*total|totaal)\s*$",
                    Optionen) ? 100
                : Regex.IsMatch(labelText,
                    @"(?:total\s*amount|(?<!sub)total|amount\s*due|zu\s*zahlen|montant)\s*$",
                    Optionen) ? 90
                : 0;
            // Punkt als Dezimaltrenner bleibt ohne Währung und ohne starkes Betrags-Label unsicher.
            if (waehrung is null && rang <= 0 && rohwert.LastIndexOf('.') > rohwert.LastIndexOf(',')) continue;
            // The last '.' or ',' is the decimal separator; the pattern guarantees exactly two
            // digits follow it.
            var symbol = Math.Max(rohwert.LastIndexOf('.'), rohwert.LastIndexOf(','));
            // Grouping characters before it are removed and the sign is kept: "1.234,56" and "1
            // 234.56" both become "1234.56".
            var normal = Regex.Replace(rohwert[..symbol], @"[., '\u00a0\u202f]", "") + "." + rohwert[(symbol + 1)..];
            if (decimal.TryParse(normal, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var wert))
                yield return new GefundenerBetrag(wert, waehrung, rang);
        }
    }

    /// <summary>Währung am Betrag; akzeptiert auch sehr nahe Symbole erst danach.</summary>
    private static string? NaheWaehrung(string vor, string nach)
    {
        // hinter is a currency ending the text before the number, davor one at the start of the
        // text after it; the one before wins when both exist.
        var hinter = Regex.Match(vor, @"(?<w>" + WaehrungsMuster + @")\s*$", Optionen);
        var davor = Regex.Match(nach, @"^\s*(?<w>[€$£]|" + @"(?:EUR|USD|GBP|CHF|CAD|AUD|JPY|SEK|NOK|DKK|PLN|CZK|€|\$|£)" + @"(?![A-Za-z]))", Optionen);
        return hinter.Success ? Waehrung(hinter.Groups["w"].Value)
            : davor.Success ? Waehrung(davor.Groups["w"].Value) : null;
    }

    /// <summary>Akzeptiert eine im Text eindeutig belegte Währung auch ohne Betragszeile.</summary>
    private static string? EindeutigeWaehrung(string text)
    {
        // "€" and "EUR" both map to EUR and count as one currency, but "EUR" together with "$"
        // gives null.
        var gefunden = Regex.Matches(text, @"[€$£]|(?<![A-Za-z])(?:EUR|USD|GBP|CHF|CAD|AUD|JPY|SEK|NOK|DKK|PLN|CZK|€|\$|£)(?![A-Za-z])", Optionen)
            .Select(m => Waehrung(m.Value)).Distinct().ToList();
        return gefunden.Count == 1 ? gefunden[0] : null;
    }

    /// <summary>
    /// "$" always becomes USD; codes are upper-cased because matching ignores case.
    /// </summary>
    private static string Waehrung(string wert) => wert switch
    {
        "€" => "EUR",
        "$" => "USD",
        "£" => "GBP",
        _ => wert.ToUpperInvariant()
    };

    private static string? Nummer(string text)
    {
        // Datumslabel, die direkt an der Nummer kleben, in eine eigene Zeile abtrennen.
        text = Regex.Replace(text,
            @"(?<=[A-Za-z0-9])(?=(?:Tax\s+)?Invoice\s*Date|Date\s*of\s*issue|Rechnungsdatum|Belegdatum|Factuurdatum)",
            "\n", Optionen);
        var treffer = NummerMuster.Match(text);
        return treffer.Success ? treffer.Groups["wert"].Value.TrimEnd('.', ',', ';') : null;
    }

    private static DateTime? Datum(string text)
    {
        // Side-Panel-Layout ohne Whitespace zwischen Label und Wert.
        text = Regex.Replace(text,
            @"(invoice\s*date|date\s*of\s*issue)(?=[A-Za-z])",
            "$1 ", Optionen);
        // Mehrere Daten sind normal: Datum, Fälligkeit, Lieferdatum.
        // Treffer mit Datumslabel zuerst; sonst gilt die Reihenfolge im Text.
        var kandidaten = DatumMuster.Matches(text)
            .Select(m => (m, kontext: text[Math.Max(0, m.Index - 45)..m.Index]))
            .OrderByDescending(k => DatumLabelMuster.IsMatch(k.kontext))
            .ToList();
        var hatDatumslabel = kandidaten.Any(k => DatumLabelMuster.IsMatch(k.kontext));

        // Schrägstrich-Daten, an denen sich die Reihenfolge von Tag und Monat im Dokument zeigt.
        var slashDaten = kandidaten
            .Select(k => k.m.Value).Where(v => Regex.IsMatch(v, @"^\d{1,2}/\d{1,2}/\d{4}$"))
            .Select(v => v.Split('/').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray())
            .ToList();
        // "25/03/2024" shows day-first order because its first part is above 12; "03/25/2024" sets
        // the opposite flag.
        var zweitesTeilIstMonat = slashDaten.Any(d => d[0] > 12 && d[0] <= 31 && d[1] is >= 1 and <= 12);
        var erstesTeilIstMonat = slashDaten.Any(d => d[1] > 12 && d[1] <= 31 && d[0] is >= 1 and <= 12);
        foreach (var (treffer, kontext) in kandidaten)
        {
            var wert = treffer.Value;
            var label = DatumLabelMuster.IsMatch(kontext);
            // Ohne bessere Kontextregel kann ein frei stehendes Datum auch Lieferdatum sein.
            if (hatDatumslabel && !label) continue;

            if (Regex.IsMatch(wert, @"^\d{1,2}/\d{1,2}/\d{4}$"))
            {
                var teile = wert.Split('/');
                var erstes = int.Parse(teile[0], CultureInfo.InvariantCulture);
                var zweites = int.Parse(teile[1], CultureInfo.InvariantCulture);
                var usAmerikanisch = erstesTeilIstMonat && !zweitesTeilIstMonat
                    || !zweitesTeilIstMonat && label
                        && Regex.IsMatch(kontext, @"invoice\s*date|date\s*of\s*issue", Optionen)
                        && Regex.IsMatch(text, @"\bUSD\b|\$|United States|MM/DD/YYYY", Optionen);
                var deutschesFormat = erstes > 12
                    || (zweitesTeilIstMonat && !erstesTeilIstMonat)
                    || (label
                        && Regex.IsMatch(kontext, @"rechnungsdatum|belegdatum|factuurdatum|date\s*de\s*facture", Optionen));
                // A date like "03/04/2024" with no evidence for either order is skipped, not
                // guessed.
                if (!usAmerikanisch && !deutschesFormat && zweites <= 12) continue;
                // Month-first only when the first part can be a month and US order is assumed or
                // the second part is above 12, so "03/25/2024" parses as March 25.
                if (!DateTime.TryParseExact(wert,
                        erstes <= 12 && (usAmerikanisch || zweites > 12) ? "M/d/yyyy" : "d/M/yyyy",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var slashDatum))
                    continue;
                return slashDatum;
            }
            // Die Abkürzung „Sept“ wird auf „Sep“ vereinheitlicht.
            wert = Regex.Replace(wert, @"\bSept\b", "Sep", Optionen);
            // Invariant comes first for English month names, then German, French and Dutch; the
            // first culture and format that parses wins.
            foreach (var kultur in new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("de-DE"), CultureInfo.GetCultureInfo("fr-FR"), CultureInfo.GetCultureInfo("nl-NL") })
            {
                if (DateTime.TryParseExact(wert,
                    ["yyyy-M-d", "d.M.yyyy", "d-M-yyyy", "d MMM yyyy", "d MMMM yyyy", "MMM d, yyyy", "MMMM d, yyyy", "MMM d yyyy", "MMMM d yyyy"],
                    kultur, DateTimeStyles.AllowWhiteSpaces, out var datum))
                    return datum;
            }
        }
        return null;
    }

    private static string? Lieferant(string text)
    {
        // Searches only the first 15 lines of 2 to 80 characters, and returns the first with a
        // legal form that doesn't open as a recipient heading.
        foreach (var zeile in text.Split('\n').Select(z => z.Trim()).Where(z => z.Length > 1 && z.Length <= 80).Take(15))
            if (RechtsformMuster.IsMatch(zeile)
                && !Regex.IsMatch(zeile, @"^(?:bill\s*to|rechnungsempfaenger|rechnungsempfänger|kunde|customer)\b", Optionen)) return zeile;
        return null;
    }
}
