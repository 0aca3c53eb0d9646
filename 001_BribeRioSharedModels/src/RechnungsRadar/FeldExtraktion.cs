/*
 * Extracts invoice number, date, gross amount, currency and supplier from plain invoice text. Text
 * that starts with '<' goes to XmlRechnungsLeser instead. Lies runs independent passes over the
 * same text: Betraege ranks every two-decimal amount by the label in front of it, Nummer and Datum
 * first split labels glued to their values before matching, and Lieferant scans the leading lines
 * for a legal-form marker. No state exists besides the precompiled patterns. WaehleLieferant picks
 * a supplier name from values that are already known.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Liest Pflichtfelder und Grunddaten aus dem bekannten Text einer PDF-Rechnung. Was sich im Text
/// nicht eindeutig finden lässt, bleibt leer.
/// </summary>
public static class FeldExtraktion
{
    private const RegexOptions Optionen = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// Applies only to patterns built through Neu; a match that runs longer throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The label may be German, English, French or Dutch, optionally followed by '.', ':' or '#'.
    /// The value starts with a letter or digit and runs 2 to 41 characters of letters, digits, '-',
    /// '/' or '_', so it ends at whitespace.
    /// </summary>
    private static readonly Regex NummerMuster = Neu(
        @"(?:rechnung(?:s)?[\s\-]*(?:nummer|nr)|invoice\s*(?:number|no|id|reference)|facture\s*(?:num[eé]ro|n[°ºo]|nr)|factuur\s*(?:nummer|nr)|receipt\s*(?:number|no|id)|beleg[\s\-]*nr)\.?\s*[:#]?\s*(?<wert>[A-Za-z0-9][A-Za-z0-9\-/_]{1,40})");

    /// <summary>
    /// Only amounts with exactly two decimals match. Thousands groups may use '.', ',', an
    /// apostrophe or non-breaking spaces. A single plain-space group is accepted only when no
    /// digit-space comes before it and no further group follows, so in "12 345 678,90" only 678,90
    /// is taken.
    /// </summary>
    private static readonly Regex ZahlMuster = Neu(
        @"(?<![\d.,])(?<wert>[-+]?(?:\d{1,3}(?:[.,'\u00a0\u202f]\d{3})+|(?<!\d )\d{1,3} \d{3}(?! \d{3})|\d{1,9})[.,]\d{2})(?![\d_]|[.,]\d)");

    /// <summary>
    /// Matches ISO dates, day-month-year dates with '.', '-' or '/', and dates with a month word
    /// before or after the day. No digit may touch either end.
    /// </summary>
    private static readonly Regex DatumMuster = Neu(
        @"(?<!\d)(?:\d{4}-\d{1,2}-\d{1,2}|\d{1,2}[.\-/]\d{1,2}[.\-/]\d{4}|\d{1,2}\s+[\p{L}]{3,12}\.?\s+\d{4}|[\p{L}]{3,12}\s+\d{1,2},?\s+\d{4})(?!\d)");

    /// <summary>
    /// Anchored at the end, so it tests whether the 45 characters before a date end in a date
    /// label, optionally followed by one word. A bare "Datum" counts only when no letter precedes
    /// it or, case-sensitively, when it follows a lowercase letter.
    /// </summary>
    private static readonly Regex DatumLabelMuster = Neu(
        @"(?:(?:rechnungs[-\s]?datum|belegdatum|ausstellungsdatum|invoice\s*date|date\s*of\s*issue|date\s*de\s*facture|factuurdatum)\s*:?\s*(?:\p{L}{1,12}\s+)?|(?:(?<!\p{L})datum|(?-i:(?<=\p{Ll})Datum))\s*:?\s*)$");

    private static readonly Regex RechtsformMuster = Neu(
        @"\b(?:gmbh|ag|kg|ohg|ug|se|gbr|mbh|kgaa|ltd|limited|inc|llc)\b|\b(?:e\.k\.|b\.v\.|s\.a\.)");

    private const string WaehrungsMuster = @"(?:EUR|USD|GBP|CHF|CAD|AUD|JPY|SEK|NOK|DKK|PLN|CZK|€|\$|£)";
    /// <summary>
    /// A currency code ends where no letter follows, or, case-sensitively, where three capitals run
    /// straight into a capitalized word, so "EURGesamt" still yields EUR.
    /// </summary>
    private const string CodeEnde = @"(?:(?![A-Za-z])|(?-i:(?<=[A-Z]{3})(?=[A-Z][a-z])))";
    /// <summary>
    /// Rang is 100 for gross or final totals, 90 for plain totals or amounts due, -1 for net or
    /// subtotal labels and 0 otherwise.
    /// </summary>
    private sealed record GefundenerBetrag(decimal Wert, string? Waehrung, int Rang);

    public static RechnungsFelder Lies(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new RechnungsFelder();
        if (text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<')) return XmlRechnungsLeser.Lies(text).Felder;
        // The highest rank wins and ties go to the largest absolute value. For example, "Netto
        // 100,00 €" and "Gesamtbetrag 119,00 €" get ranks -1 and 100, so 119.00 is chosen.
        var betrag = Betraege(text).ToList()
            .OrderByDescending(b => b.Rang)
            .ThenByDescending(b => Math.Abs(b.Wert))
            .FirstOrDefault();
        return new RechnungsFelder
        {
            RechnungsNr = Nummer(text),
            RechnungsDatum = Datum(text),
            Betrag = betrag?.Wert,
            Waehrung = betrag?.Waehrung ?? EindeutigeWaehrung(text),
            Lieferant = Lieferant(text),
        };
    }

    /// <summary>
    /// Returns true when any amount Betraege keeps equals betrag as a decimal, whatever its rank,
    /// so 119.0 matches "119,00". Amounts that Betraege drops never match.
    /// </summary>
    public static bool BetragKommtVor(string text, decimal betrag)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<')) return XmlRechnungsLeser.Lies(text).Felder.Betrag == betrag;
        return Betraege(text).Any(b => b.Wert == betrag);
    }

    public static string? WaehleLieferant(string? xml, string? ki, string? absenderName, string? regel, string? absenderAdresse)
    {
        // Sources are tried in this order, and the first non-blank value that is not a no-reply
        // name wins. absenderAdresse is used only when all of them fail.
        foreach (var kandidat in new[] { xml, ki, absenderName, regel })
        {
            if (string.IsNullOrWhiteSpace(kandidat)) continue;
            var wert = Regex.Replace(kandidat.Trim(), @"\s+", " ");
            // No-Reply-Absender sind kein Rechnungssteller.
            if (Regex.IsMatch(wert, @"^(?:no[\s._-]?reply|do[\s._-]?not[\s._-]?reply|noreply@\S+)$", Optionen)) continue;
            // Eine doppelt genannte Rechtsform („GmbH GmbH“) wird zusammengefasst.
            return Regex.Replace(wert, @"\b(gmbh|ag|kg|ug|ltd|inc|llc)(?:\s+\1)+\b", "$1", Optionen);
        }
        // Sonst dient die Domain der Absenderadresse als Lieferant.
        var adresse = absenderAdresse?.Trim().TrimEnd('>');
        var at = adresse?.LastIndexOf('@') ?? -1;
        return at < 0 || at >= adresse!.Length - 1 ? null : adresse[(at + 1)..].ToLowerInvariant();
    }

    private static IEnumerable<GefundenerBetrag> Betraege(string text)
    {
        foreach (Match treffer in ZahlMuster.Matches(text))
        {
            // Up to 80 characters before the match and 12 after it serve as label and currency
            // context.
            var vor = text[Math.Max(0, treffer.Index - 80)..treffer.Index];
            var nach = text[(treffer.Index + treffer.Length)..Math.Min(text.Length, treffer.Index + treffer.Length + 12)];
            var waehrung = NaheWaehrung(vor, nach);
            if (Regex.IsMatch(vor, @"(?:stamm|grund)kapital|kapita[łl]\w*\s+zak|share\s*capital|capital\s+social|capitale\s+sociale", Optionen)) continue;
            // Trailing currency, spaces, colons and tabs are stripped, so "Gesamtbetrag: EUR" is
            // still recognised as a total label.
            var rohLabel = Regex.Replace(vor, WaehrungsMuster + @"\s*$", "", Optionen).TrimEnd(' ', ':', '\t');
            // Gesamt-/Endbeträge haben Vorrang vor Netto- oder Subtotal-Feldern.
            var rang = Regex.IsMatch(rohLabel, @"(?:sub\s*total|total\s+(?:excluding\s+tax|excl\.?\s*(?:tax|vat))|netto(?:betrag|summe)?|steuerpflichtiger\s+gesamtbetrag|net\s*(?:total|amount))\s*$", Optionen) ? -1
                : Regex.IsMatch(rohLabel, @"(?:gesamtbetrag|gesamtsumme|rechnungsbetrag|endbetrag|bruttobetrag|bruttosumme|brutto|grand\s*total|montant\s*total|totaal)\s*$", Optionen) ? 100
                : Regex.IsMatch(rohLabel, @"(?:total\s*amount|(?<!sub)total|amount\s*due|zu\s*zahlen|montant)\s*$", Optionen) ? 90 : 0;
            // An amount with no nearby currency and no total label is dropped when its last
            // separator is '.', as in a bare "12.50".
            if (waehrung == null && rang <= 0 && treffer.Groups["wert"].Value.LastIndexOf('.') > treffer.Groups["wert"].Value.LastIndexOf(',')) continue;
            var roh = treffer.Groups["wert"].Value;
            var trenner = Math.Max(roh.LastIndexOf('.'), roh.LastIndexOf(','));
            // The last separator becomes the decimal point and grouping characters before it are
            // removed. For "1.234,56", trenner is 5, giving "1234" + "." + "56".
            var normalisiert = Regex.Replace(roh[..trenner], @"[., '\u00a0\u202f]", "") + "." + roh[(trenner + 1)..];
            if (!decimal.TryParse(normalisiert, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var wert)) continue;
            yield return new GefundenerBetrag(wert, waehrung, wert == 0 ? Math.Min(rang, 0) : rang); // Ein Nullbetrag erhält keinen Vorrang.
        }
    }

    private static string? NaheWaehrung(string vor, string nach)
    {
        var vorher = Regex.Match(vor, @"(?<w>" + WaehrungsMuster + @")\s*$", Optionen);
        var dahinter = Regex.Match(nach, @"^\s*(?<w>[€$£]|" + WaehrungsMuster + CodeEnde + ")", Optionen);
        // A currency before the number takes precedence over one after it.
        return vorher.Success ? Waehrung(vorher.Groups["w"].Value) : dahinter.Success ? Waehrung(dahinter.Groups["w"].Value) : null;
    }

    private static string? EindeutigeWaehrung(string text)
    {
        var gefunden = Regex.Matches(text, @"[€$£]|(?<![A-Za-z])" + WaehrungsMuster + CodeEnde, Optionen).Select(m => Waehrung(m.Value)).Distinct().ToList();
        // "€" and "EUR" both map to EUR and count once; two different currencies give null.
        return gefunden.Count == 1 ? gefunden[0] : null;
    }

    /// <summary>
    /// Symbols map to codes, with "$" always mapped to USD; codes are upper-cased.
    /// </summary>
    private static string Waehrung(string wert) => wert switch
    {
        "€" => "EUR",
        "$" => "USD",
        "£" => "GBP",
        _ => wert.ToUpperInvariant(),
    };

    private static string? Nummer(string text)
    {
        // Ein direkt an die Nummer angehängtes Datumslabel wird in eine neue Zeile getrennt.
        text = Regex.Replace(text, @"(?<=[A-Za-z0-9])(?=(?:Tax\s+)?Invoice\s*Date|Date\s*of\s*issue|Rechnungsdatum|Belegdatum|Factuurdatum)", "\n",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        // Without the inserted break, "Invoice No: A-1234Invoice Date" would capture
        // "A-1234Invoice" instead of "A-1234". The first match whose value contains a digit wins,
        // so a label followed by an ordinary word is passed over.
        foreach (Match treffer in NummerMuster.Matches(text))
        {
            var wert = treffer.Groups["wert"].Value.TrimEnd('.', ',', ';');
            if (wert.Any(char.IsDigit)) return wert;
        }
        return null;
    }

    private static DateTime? Datum(string text)
    {
        // Folgt dem Datumslabel direkt ein Buchstabe, wird ein Leerzeichen eingefügt.
        text = Regex.Replace(text, @"(invoice\s*date|date\s*of\s*issue)(?=[A-Za-z])", "$1 ", Optionen);
        // Daten mit Label werden zuerst geprüft.
        var treffer = DatumMuster.Matches(text).Select(m => new { Treffer = m, Kontext = text[Math.Max(0, m.Index - 45)..m.Index] })
            .OrderByDescending(k => DatumLabelMuster.IsMatch(k.Kontext)).ToList();
        // Sorting by a bool keeps document order within each group. If any date carries a label,
        // unlabelled dates are ignored below.
        var hatLabel = treffer.Any(k => DatumLabelMuster.IsMatch(k.Kontext));
        // Every d/d/yyyy candidate adds evidence for the whole document: a second part above 12
        // signals month-first order, and a first part above 12 signals day-first order.
        var slash = treffer.Select(k => k.Treffer.Value).Where(v => Regex.IsMatch(v, @"^\d{1,2}/\d{1,2}/\d{4}$")).Select(v => v.Split('/').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray()).ToList();
        var mmddAusZahl = slash.Any(d => d[1] is >12 and <=31 && d[0] is >=1 and <=12); // MM/DD-Datum: zweite Zahl > 12 (US)
        var ddmmAusZahl = slash.Any(d => d[0] is >12 and <=31 && d[1] is >=1 and <=12); // DD/MM-Datum: erste Zahl > 12
        foreach (var kandidat in treffer)
        {
            var roh = kandidat.Treffer.Value;
            var datumLabel = DatumLabelMuster.IsMatch(kandidat.Kontext);
            if (hatLabel && !datumLabel) continue; // Gibt es ein Datum mit Label, zählen nur Daten mit Label.
            if (Regex.IsMatch(roh, @"^\d{1,2}/\d{1,2}/\d{4}$"))
            {
                var a = int.Parse(roh.Split('/')[0], CultureInfo.InvariantCulture); var b = int.Parse(roh.Split('/')[1], CultureInfo.InvariantCulture);
                // Month-first order is assumed when only month-first evidence exists. It is also
                // assumed, when there is no day-first evidence, if an English issue-date label
                // appears together with USD, "$", "United States" or "MM/DD/YYYY" in the text.
                var usDatum = mmddAusZahl && !ddmmAusZahl || !ddmmAusZahl && datumLabel &&
                    Regex.IsMatch(kandidat.Kontext, @"invoice\s*date|date\s*of\s*issue", Optionen) &&
                    Regex.IsMatch(text, @"\bUSD\b|\$|United States|MM/DD/YYYY", Optionen);
                // Day-first order is assumed when the first part exceeds 12, when only day-first
                // evidence exists, or when a German, Dutch or French label precedes the date.
                var deutschesDatum = a > 12 || ddmmAusZahl && !mmddAusZahl || datumLabel && Regex.IsMatch(kandidat.Kontext, @"rechnungsdatum|belegdatum|factuurdatum|date\s*de\s*facture", Optionen);
                if (!usDatum && !deutschesDatum && b <= 12) continue; // Mehrdeutige Reihenfolge ohne Hinweis wird übersprungen.
                // Month-first parsing applies only when the first part is at most 12 and either US
                // order holds or the second part exceeds 12. So "03/15/2024" is 15 March, and
                // "03/04/2024" after "Rechnungsdatum:" is 3 April; "13/14/2024" fails to parse and
                // is skipped.
                if (!DateTime.TryParseExact(roh, a <= 12 && (usDatum || b > 12) ? "M/d/yyyy" : "d/M/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
                return d;
            }
            roh = Regex.Replace(roh, @"\bSept\b", "Sep", Optionen);
            // Cultures are tried in order and the first successful parse is returned, so "12 März
            // 2024" parses under de-DE.
            foreach (var kultur in new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("de-DE"), CultureInfo.GetCultureInfo("fr-FR"), CultureInfo.GetCultureInfo("nl-NL") })
            {
                if (DateTime.TryParseExact(roh, new[] { "yyyy-M-d", "d.M.yyyy", "d-M-yyyy", "d MMM yyyy", "d MMMM yyyy", "MMM d, yyyy", "MMMM d, yyyy", "MMM d yyyy", "MMMM d yyyy" },
                    kultur, DateTimeStyles.AllowWhiteSpaces, out var d)) return d;
            }
        }
        return null;
    }

    private static string? Lieferant(string text)
    {
        // Examines only the first 15 trimmed lines that are 2 to 80 characters long.
        foreach (var zeile in text.Split('\n').Select(z => z.Trim()).Where(z => z.Length is > 1 and <= 80).Take(15))
        {
            var rechtsform = RechtsformMuster.Match(zeile);
            if (rechtsform.Success && !Regex.IsMatch(zeile, @"^(?:bill\s*to|rechnungsempfaenger|rechnungsempfänger|kunde|customer)\b", Optionen))
            {
                var textende = rechtsform.Index + rechtsform.Length;
                // A following "& Co." or "und Co.", optionally with KGaA, KG or OHG, stays part of
                // the name. For example, "Muster GmbH & Co. KG, Hauptstr. 1" gives "Muster GmbH &
                // Co. KG".
                var compound = Regex.Match(zeile[textende..], @"^\s*(?:&|und)\s*Co\.?(?:\s*(?:KGaA|KG|OHG))?", Optionen);
                var namensende = textende + compound.Length;
                var wert = zeile[..namensende].Trim();
                // The cut name must start with a capital letter or a digit; otherwise the next
                // line is tried.
                if (char.IsUpper(wert[0]) || char.IsDigit(wert[0])) return wert;
            }
        }
        return null;
    }

    private static Regex Neu(string muster) => new(muster, Optionen, Zeitlimit);
}
