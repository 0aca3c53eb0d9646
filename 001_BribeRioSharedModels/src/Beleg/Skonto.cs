using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Beleg
{
    /// <summary>
    /// Ergebnis der Skonto-Vorbelegung aus dem Zahlungsbedingungs-Text.
    /// <see cref="Prozent"/> ist immer gesetzt (gatet die Erkennung), <see cref="Tage"/>
    /// (plausibel 1–60) und <see cref="BisDatum"/> nur wenn ermittelbar.
    /// </summary>
    public sealed class SkontoErgebnis
    {
        public decimal Prozent { get; init; }

        public int? Tage { get; init; }

        public DateTime? BisDatum { get; init; }
    }

    /// <summary>
    /// Liest Skonto-Prozent / -Tage / -Frist aus einem Zahlungsbedingungs-Text.
    /// Prozent ist der Gate-Anker (ohne ihn kein Treffer); Tage kommen aus einer
    /// Skonto-nahen "innerhalb … Tagen"-Phrase, aus einer Kurzform <c>"10 Tage 2 %"</c>
    /// oder aus einem "bis"-Datum relativ zum Rechnungsdatum.
    /// </summary>
    public static class SkontoErkennung
    {
        private const int MaxPlausibelTage = 60;

        /// <summary>Groesster Abstand (Zeichen) zwischen "Skonto" und einer
        /// "innerhalb … Tage"-Phrase; ein <see cref="BedingungsTrennerRx"/>-Treffer
        /// dazwischen schliesst die Phrase aus.</summary>
        private const int TageSkontoMaxAbstand = 120;

        /// <summary>Skonto-Prozent direkt vor "Skonto" ("2 % Skonto").</summary>
        private static readonly Regex ProzentRx = new Regex(
            @"(\d{1,2}(?:[.,]\d{1,2})?)\s*%\s*Skonto",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ProzentVorSkontoRx = new Regex(
            @"Skonto[^%\r\n]{0,40}?(\d{1,2}(?:[.,]\d{1,2})?)\s*%",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Tage-Phrase: "innerhalb 14 Tagen", "innerhalb von 14 Tagen",
        /// "binnen 7 Tagen", "in 10 Tagen" — die Naehe zu "Skonto" prueft
        /// <see cref="FindeSkontoNaheTage"/>.</summary>
        private static readonly Regex TageRx = new Regex(
            @"\b(?:innerhalb|binnen|in)\b\s*(?:von\s*)?(\d{1,3})\s*Tag",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Bedingungstrenner zwischen "Skonto" und einer "innerhalb … Tage"-Phrase:
        /// Semikolon sowie Punkt/Komma, die nicht zwischen zwei Ziffern stehen
        /// (Dezimaltrenner und Datumspunkte bleiben Teil des Ganzen).</summary>
        private static readonly Regex BedingungsTrennerRx = new Regex(
            @";|(?<!\d)[.,]|[.,](?!\d)",
            RegexOptions.Compiled);

        /// <summary>Kurzform "&lt;n&gt; Tage &lt;p&gt; %" (z.B. "10 Tage 2 %").</summary>
        private static readonly Regex KurzformRx = new Regex(
            @"(\d{1,3})\s*Tage?\s*[:=]?\s*(\d{1,2}(?:[.,]\d{1,2})?)\s*%",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex BisDatumRx = new Regex(
            @"Skonto[^\r\n]{0,60}?bis(?:\s*zum)?\s*(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2}))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Plausibilitaets-Deckel fuer den Skonto-Prozent-Wert.</summary>
        private static readonly decimal MaxPlausibelProzent = 10m;

        /// <param name="paymentTerm">Strukturierte Zahlungsbedingung; wird zuerst ausgewertet.</param>
        /// <param name="content">Fallback-Text, wenn <paramref name="paymentTerm"/> keinen
        /// Treffer liefert.</param>
        /// <param name="rechnungsdatum">
        /// Bezug fuer die Tage aus einem "bis"-Datum und fuer die Frist aus den Tagen.
        /// </param>
        public static SkontoErgebnis Erkenne(string paymentTerm, string content, DateTime? rechnungsdatum = null)
        {
            // content is read only when paymentTerm gives no result. A hit in paymentTerm without
            // days does not take days from content.
            return ErkenneInText(paymentTerm, rechnungsdatum) ?? ErkenneInText(content, rechnungsdatum);
        }

        /// <summary>Einzelner Quelltext-Lauf von <see cref="Erkenne"/>.</summary>
        private static SkontoErgebnis ErkenneInText(string text, DateTime? rechnungsdatum)
        {
            // Quick exit: without the word "Skonto" (any case) no pattern can be relevant.
            if (string.IsNullOrWhiteSpace(text)
                || text.IndexOf("skonto", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            // The form "2 % Skonto" takes priority over "Skonto 2 %". Only the first match of each
            // pattern counts.
            decimal? prozent = ParseProzent(ProzentRx.Match(text))
                               ?? ParseProzent(ProzentVorSkontoRx.Match(text));
            int? tage = FindeSkontoNaheTage(text);

            // The short form only fills gaps and never overrides a percent or day count that was
            // already found.
            if ((!prozent.HasValue || !tage.HasValue) && KurzformRx.Match(text) is { Success: true } kf)
            {
                prozent ??= ParseDezimal(kf.Groups[2].Value);
                if (!tage.HasValue && int.TryParse(kf.Groups[1].Value, out int kfTage))
                {
                    tage = kfTage;
                }
            }

            // 0< und <=Limit: 0% ist gleichbedeutend mit keinem Skonto;
            // ueber dem Limit ist der Wert unplausibel.
            if (!prozent.HasValue || prozent.Value <= 0m || prozent.Value > MaxPlausibelProzent)
            {
                return null;
            }

            DateTime? bis = null;
            Match bm = BisDatumRx.Match(text);
            // Dates are parsed as de-DE, with two- or four-digit years. Impossible dates such as
            // 31.02. fail and are ignored.
            if (bm.Success && DateTime.TryParse(
                bm.Groups[1].Value, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.None, out DateTime dt))
            {
                bis = dt.Date;
                // Example: invoice on day 1 and "bis" day 15 of the same month give 14 days. A
                // "bis" date before the invoice date yields no days, but it is still kept as the
                // deadline.
                if (!tage.HasValue && rechnungsdatum.HasValue
                    && dt.Date >= rechnungsdatum.Value.Date)
                {
                    tage = (int)(dt.Date - rechnungsdatum.Value.Date).TotalDays;
                }
            }

            // Implausible days (0 or over 60) are dropped. A "bis" date that was found stays in
            // place.
            if (tage.HasValue && (tage.Value <= 0 || tage.Value > MaxPlausibelTage))
            {
                tage = null;
            }

            if (!tage.HasValue && !bis.HasValue)
            {
                return new SkontoErgebnis { Prozent = prozent.Value };
            }

            // The deadline is derived only when no "bis" date exists. Example: invoice date plus
            // 14 days.
            if (!bis.HasValue && tage.HasValue && rechnungsdatum.HasValue)
            {
                bis = rechnungsdatum.Value.Date.AddDays(tage.Value);
            }

            return new SkontoErgebnis
            {
                Prozent = prozent.Value,
                Tage = tage,
                BisDatum = bis
            };
        }

        /// <summary>
        /// Skonto-gebundene Tage-Suche: <b>jedes</b> Vorkommen von "innerhalb/binnen/in …
        /// &lt;n&gt; Tag…" wird ausgewertet, vor oder nach einer "Skonto"-Nennung. Es gewinnt
        /// die Phrase mit dem kleinsten Abstand zu einem "Skonto"-Vorkommen; ein
        /// <see cref="BedingungsTrennerRx"/>-Treffer dazwischen schliesst das Paar aus.
        /// Liegt der beste Abstand ueber <see cref="TageSkontoMaxAbstand"/>, gibt es keinen Treffer.
        /// </summary>
        private static int? FindeSkontoNaheTage(string text)
        {
            var skontoZeiten = new System.Collections.Generic.List<int>();
            // The search restarts at i + 1, so every occurrence is found, including ones that
            // overlap.
            for (int i = text.IndexOf("skonto", StringComparison.OrdinalIgnoreCase);
                 i >= 0;
                 i = text.IndexOf("skonto", i + 1, StringComparison.OrdinalIgnoreCase))
            {
                skontoZeiten.Add(i);
            }
            if (skontoZeiten.Count == 0)
            {
                return null;
            }

            int? bester = null;
            int bestesAbstand = int.MaxValue;
            foreach (Match tm in TageRx.Matches(text))
            {
                if (!int.TryParse(tm.Groups[1].Value, out int t))
                {
                    continue;
                }
                int tmAnfang = tm.Index;
                int tmEnde = tm.Index + tm.Length;
                int pAbstand = int.MaxValue;
                foreach (int zeit in skontoZeiten)
                {
                    // The gap runs from the end of the earlier hit to the start of the later one.
                    // If the two overlap, the gap is empty and no separator check is done.
                    int zwischenAnfang = Math.Min(tmEnde, zeit + "skonto".Length);
                    int zwischenEnde = Math.Max(tmAnfang, zeit);
                    if (zwischenEnde > zwischenAnfang
                        && BedingungsTrennerRx.IsMatch(text.Substring(
                               zwischenAnfang, zwischenEnde - zwischenAnfang)))
                    {
                        // Example: in "Zahlbar in 30 Tagen netto; 2 % Skonto innerhalb 10 Tagen"
                        // the 30-day phrase is cut off by the semicolon, and 10 wins at a distance
                        // of 1.
                        continue;
                    }
                    int zwischen = zeit >= tmAnfang
                        ? zeit - tmEnde
                        : tmAnfang - (zeit + "skonto".Length);
                    if (zwischen < pAbstand)
                    {
                        // An overlap gives a negative distance, which is clamped to 0.
                        pAbstand = Math.Max(0, zwischen);
                    }
                }
                // Strict comparison: on equal distance the earlier phrase wins. Phrases blocked
                // for every "Skonto" keep int.MaxValue and are never picked.
                if (pAbstand < bestesAbstand)
                {
                    bestesAbstand = pAbstand;
                    bester = t;
                }
            }
            // With no usable phrase, bestesAbstand stays int.MaxValue, so the result is null.
            return bestesAbstand > TageSkontoMaxAbstand ? null : bester;
        }

        private static decimal? ParseProzent(Match m)
        {
            return m.Success ? ParseDezimal(m.Groups[1].Value) : null;
        }

        /// <summary>Komma oder Punkt als Dezimaltrenner, invariant geparst.</summary>
        private static decimal? ParseDezimal(string s)
        {
            // After a comma becomes a dot, "2,5" parses as 2.5. The regex groups allow at most two
            // digits before and after the separator.
            return decimal.TryParse(
                s.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out decimal wert)
                ? wert
                : null;
        }
    }
}
