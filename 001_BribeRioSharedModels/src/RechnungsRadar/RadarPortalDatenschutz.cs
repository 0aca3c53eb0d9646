/*
 * Tests whether a text contains any non-empty secret, also after up to four rounds of HTML
 * decoding and percent decoding, with and without plus-as-space. When one is found, Bereinige
 * replaces the whole text with a fixed placeholder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Filtert Zugangsdaten aus KI-Eingaben und Nachrichten. Die Prüfung ist
/// absichtlich konservativ: Jede geheime Zeichenkette wird auch in ihren
/// HTML-/Prozent-dekodierten Fassungen und ohne Mindestlänge erkannt.
/// </summary>
public static class RadarPortalDatenschutz
{
    public static bool EnthaeltGeheimnis(string? text, IEnumerable<string?> geheimnisse)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var secrets = geheimnisse.Where(s => !string.IsNullOrEmpty(s)).ToArray()!;
        var varianten = new HashSet<string>(StringComparer.Ordinal) { text! };
        // Each round checks all current variants, then builds the next set from three decodings of
        // each; e.g. a secret 'a&b' written as 'a%2526b' is found after two percent-decoding
        // rounds.
        for (int i = 0; i < 4; i++)
        {
            if (varianten.Any(v => secrets.Any(s => v.Contains(s!, StringComparison.Ordinal)))) return true;
            var neu = new HashSet<string>(StringComparer.Ordinal);
            foreach (var v in varianten)
            {
                neu.Add(WebUtility.HtmlDecode(v));
                neu.Add(Uri.UnescapeDataString(v));
                neu.Add(Uri.UnescapeDataString(v.Replace('+', ' ')));
            }
            varianten = neu;
        }
        return varianten.Any(v => secrets.Any(s => v.Contains(s!, StringComparison.Ordinal)));
    }

    /// <summary>
    /// The text is returned unchanged, with null as empty, or replaced entirely; it is never
    /// partially masked.
    /// </summary>
    public static string Bereinige(string? text, IEnumerable<string?> geheimnisse)
        => EnthaeltGeheimnis(text, geheimnisse) ? "[Zugangsdaten ausgeblendet]" : text ?? string.Empty;
}
