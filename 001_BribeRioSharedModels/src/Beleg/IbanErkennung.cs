using System;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// IBAN-Erkennung im PDF-Text mit Mod-97-Prüfziffer (ISO 13616) —
/// verwirft Kandidaten ohne gültige Prüfziffer.
/// </summary>
public static class IbanErkennung
{
    // Kandidat an Wortgrenze: Ländercode, Prüfziffer, 11-40 Zeichen mit
    // optionalen Einzel-Leerzeichen; wird auf Großschrift angewandt.
    private static readonly Regex KandidatRx = new(
        @"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]){11,40}",
        RegexOptions.Compiled);

    // Variante mit Bezeichnung („IBAN: DE…") — Primärfund hat Vorrang
    private static readonly Regex MitLabelRx = new(
        @"IBAN\s*[:\.]?\s*([A-Z]{2}\d{2}(?:\s?[A-Z0-9]){11,40})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Sucht im Text eine IBAN. Bevorzugt Treffer mit der Bezeichnung
    /// „IBAN“; in beiden Fällen zählt nur ein Präfix mit gültiger
    /// Prüfziffer. Anhängender Datenmüll wird per längstem gültigem
    /// Präfix abgeschnitten — ergibt sich keine gültige IBAN, gibt es
    /// null zurück.
    /// </summary>
    public static string? ExtractIban(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Labelled hits are tried first, so a labelled IBAN wins over an earlier unlabelled one in
        // the text.
        foreach (Match m in MitLabelRx.Matches(text))
        {
            var hit = ValidierterPrefix(m.Groups[1].Value);
            if (hit != null) return hit;
        }

        // The unlabelled pattern only matches upper case, hence the upper-cased copy of the text.
        foreach (Match m in KandidatRx.Matches(text.ToUpperInvariant()))
        {
            var hit = ValidierterPrefix(m.Value);
            if (hit != null) return hit;
        }

        return null;
    }

    // Längster Präfix (15-34 Zeichen) mit gültiger Prüfziffer gewinnt.
    private static string? ValidierterPrefix(string kandidat)
    {
        var normalisiert = Normalisiere(kandidat);
        // Going from long to short cuts off trailing characters, e.g. a valid 22-character IBAN
        // followed by "BIC" still yields the 22 characters.
        for (var len = Math.Min(34, normalisiert.Length); len >= 15; len--)
        {
            var praefix = normalisiert.Substring(0, len);
            if (IstGueltig(praefix)) return praefix;
        }

        return null;
    }

    /// <summary>IBAN in Blockform ohne Leerzeichen, Großschrift.</summary>
    public static string Normalisiere(string? iban) =>
        Regex.Replace(iban ?? string.Empty, "\\s+", string.Empty).ToUpperInvariant();

    /// <summary>
    /// Prüft Länge, Form und ISO-13616-Prüfziffer (Mod 97 == 1). Für DE
    /// ist zusätzlich die feste Länge 22 Pflicht.
    /// </summary>
    public static bool IstGueltig(string? iban)
    {
        var wert = Normalisiere(iban);
        if (wert.Length is < 15 or > 34)
        {
            return false;
        }

        if (!Regex.IsMatch(wert, @"^[A-Z]{2}\d{2}[A-Z0-9]+$"))
        {
            return false;
        }

        // Other countries get only the 15-34 bounds, not their own fixed length.
        if (wert.StartsWith("DE", StringComparison.Ordinal) && wert.Length != 22)
        {
            return false;
        }

        // Prüfziffer (Pos. 2-3) muss zwischen 02 und 98 liegen
        var pruefziffer = int.Parse(wert.Substring(2, 2));
        if (pruefziffer is < 2 or > 98)
        {
            return false;
        }

        // Ländercode und Prüfziffer ans Ende, Buchstaben als A=10 .. Z=35,
        // stückweise Mod 97 rechnen.
        var rotiert = wert[4..] + wert[..4];
        var rest = 0;
        foreach (var c in rotiert)
        {
            var wertC = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
            // Digits shift the remainder by one place, letters by two, since letters stand for two
            // digits; taking the remainder at each step keeps it below 97 and avoids big numbers.
            rest = wertC < 10
                ? (rest * 10 + wertC) % 97
                : (rest * 100 + wertC) % 97;
        }

        return rest == 1;
    }
}
