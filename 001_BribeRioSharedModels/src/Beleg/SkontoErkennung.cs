using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Ergebnis der heuristischen Skonto-Erkennung im Belegtext (PDF, ohne KI).
/// </summary>
public sealed class SkontoErgebnis
{
    /// <summary>Skonto-Satz in Prozent, z. B. 2 bei „2 % Skonto“.</summary>
    public decimal Prozent { get; init; }

    /// <summary>Skontofrist in Tagen ab Rechnungsdatum (optional).</summary>
    public int? Tage { get; init; }

    /// <summary>Bis-Datum der Skontofrist (falls im Text genannt oder ableitbar).</summary>
    public DateTime? BisDatum { get; init; }
}

/// <summary>
/// Erkennt angebotenen Skonto im Belegtext (PDF) per Regex — ohne KI.
/// Typische Formulierungen auf deutschen Rechnungen:
/// <list type="bullet">
///   <item><description><c>Bei Zahlung innerhalb 10 Tagen gewähren wir 2% Skonto</c></description></item>
///   <item><description><c>innerhalb 8 Tagen: 3 % Skonto</c></description></item>
///   <item><description><c>Skonto bis 15.06.2026: 2 % vom Rechnungsbetrag</c></description></item>
/// </list>
/// </summary>
public static class SkontoErkennung
{
    private static readonly Regex ProzentRx = new(
        @"(\d{1,2}(?:[.,]\d{1,2})?)\s*%\s*Skonto",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ProzentVorSkontoRx = new(
        @"Skonto[^%\r\n]{0,40}?(\d{1,2}(?:[.,]\d{1,2})?)\s*%",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TageRx = new(
        @"\b(?:innerhalb|binnen|in)\b\s*(?:von\s*)?(\d{1,3})\s*Tag",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex KurzformRx = new(
        @"(\d{1,3})\s*Tage?\s*[:=]?\s*(\d{1,2}(?:[.,]\d{1,2})?)\s*%",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BisDatumRx = new(
        @"Skonto[^\r\n]{0,60}?bis(?:\s*zum)?\s*(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2}))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Suchzone: Zahlungsbedingungen zuerst, sonst der gesamte Beleginhalt.
    /// </summary>
    public static SkontoErgebnis? Erkenne(string? paymentTerm, string? content, DateTime? rechnungsdatum = null)
    {
        // Payment terms are searched first; the full content is searched only if they yield no
        // result.
        return ErkenneInText(paymentTerm, rechnungsdatum)
            ?? ErkenneInText(content, rechnungsdatum);
    }

    /// <summary>
    /// Längste plausible Skontofrist in Tagen; längere Fristen werden verworfen.
    /// </summary>
    private const int MaxPlausibelTage = 60;

    /// <summary>
    /// Höchste plausible Skonto-Quote in Prozent; darüber wird kein Skonto erkannt.
    /// </summary>
    private const decimal MaxPlausibelProzent = 10m;

    /// <summary>
    /// Höchste Entfernung (Zeichen) zwischen dem Wort „Skonto“ und einer
    /// als Skontofrist gelesenen Tageszahl; darüber ist sie mit Nachbarfeldern
    /// verwechselbar.
    /// </summary>
    private const int TageSkontoMaxAbstand = 120;

    private static SkontoErgebnis? ErkenneInText(string? text, DateTime? rechnungsdatum)
    {
        // Without the word "skonto" nothing is searched, so a bare "2 %" never counts as a
        // discount.
        if (string.IsNullOrWhiteSpace(text)
            || text.IndexOf("skonto", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return null;
        }

        decimal? prozent = null;
        var prozentRaw = ParseProzent(ProzentRx.Match(text));
        prozent = prozentRaw ?? ParseProzent(ProzentVorSkontoRx.Match(text));
        int? tage = FindeSkontoNaheTage(text);

        // The short form "10 Tage 2 %" only fills values still missing and never overrides earlier
        // finds.
        if (prozent == null || tage == null)
        {
            var kurz = KurzformRx.Match(text);
            if (kurz.Success)
            {
                prozent ??= ParseDezimal(kurz.Groups[2].Value);
                if (tage == null && int.TryParse(kurz.Groups[1].Value, out var kurzTage))
                {
                    tage = kurzTage;
                }
            }
        }

        // Rates of 0 or above 10 % are rejected as implausible.
        if (prozent == null || prozent <= 0 || prozent > MaxPlausibelProzent)
        {
            return null;
        }

        DateTime? bis = null;
        var bisMatch = BisDatumRx.Match(text);
        if (bisMatch.Success && DateTime.TryParse(bisMatch.Groups[1].Value, CultureInfo.GetCultureInfo("de-DE"),
                DateTimeStyles.None, out var bisDat))
        {
            bis = bisDat.Date;
            // Days are derived from the end date only if it is not before the invoice date.
            if (tage == null && rechnungsdatum != null && bisDat.Date >= rechnungsdatum.Value.Date)
            {
                tage = (int)(bisDat.Date - rechnungsdatum.Value.Date).TotalDays;
            }
        }

        // Periods outside 1-60 days are dropped, while an end date found in the text is kept.
        if (tage != null && (tage <= 0 || tage > MaxPlausibelTage))
        {
            tage = null;
        }

        if (tage == null && bis == null)
        {
            return new SkontoErgebnis { Prozent = prozent.Value };
        }

        // When no end date was found, it is derived from the invoice date plus the days.
        if (bis == null && tage != null && rechnungsdatum != null)
        {
            bis = rechnungsdatum.Value.Date.AddDays(tage.Value);
        }

        return new SkontoErgebnis { Prozent = prozent.Value, Tage = tage, BisDatum = bis };
    }

    /// <summary>
    /// Sucht in allen „innerhalb N Tagen“-Fundstellen die, die am nächsten bei
    /// einem Wort „Skonto“ liegt; liegt sie weiter als
    /// <see cref="TageSkontoMaxAbstand"/> Zeichen entfernt, gibt es keine
    /// Skontofrist (<c>null</c>).
    /// </summary>
    private static int? FindeSkontoNaheTage(string text)
    {
        var skontoStellen = new System.Collections.Generic.List<int>();
        for (var i = text.IndexOf("skonto", StringComparison.OrdinalIgnoreCase); i >= 0;
            i = text.IndexOf("skonto", i + 1, StringComparison.OrdinalIgnoreCase))
        {
            skontoStellen.Add(i);
        }

        if (skontoStellen.Count == 0)
        {
            return null;
        }

        int? bestTage = null;
        var bestAbstand = int.MaxValue;
        foreach (Match m in TageRx.Matches(text))
        {
            if (!int.TryParse(m.Groups[1].Value, out var tage))
            {
                continue;
            }

            var abstand = int.MaxValue;
            foreach (var s in skontoStellen)
            {
                // A day phrase after "Skonto" that is separated by a comma or semicolon belongs
                // to another condition; a decimal comma between two digits does not separate.
                if (s + "skonto".Length < m.Index
                    && Regex.IsMatch(text.Substring(s + "skonto".Length, m.Index - s - "skonto".Length), @";|(?<!\d),|,(?!\d)"))
                {
                    continue;
                }

                // The gap is counted between the nearer ends of the two matches; overlapping
                // matches count as distance 0.
                var gap = s >= m.Index
                    ? s - (m.Index + m.Length)
                    : m.Index - (s + "skonto".Length);
                if (gap < abstand)
                {
                    abstand = Math.Max(0, gap);
                }
            }

            if (abstand < bestAbstand)
            {
                bestAbstand = abstand;
                bestTage = tage;
            }
        }

        // Of matches at equal distance, the earlier one wins, because only a strictly smaller
        // distance replaces the best.
        return bestAbstand <= TageSkontoMaxAbstand ? bestTage : null;
    }

    private static decimal? ParseProzent(Match m)
    {
        return m.Success ? ParseDezimal(m.Groups[1].Value) : null;
    }

    private static decimal? ParseDezimal(string s)
    {
        // A comma is turned into a point so "2,5" and "2.5" both parse as 2.5.
        return decimal.TryParse(s.Replace(',', '.'), NumberStyles.Any,
            CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
