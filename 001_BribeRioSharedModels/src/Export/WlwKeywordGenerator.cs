using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Export
{
    /// <summary>
    /// Leitet Keywords aus dem Preisliste-Pfad und der Artikelbezeichnung ab; ein leeres
    /// <c>Keywords</c> wird nie geliefert. Doppelte Einträge werden übersprungen, der erste Wert bleibt.
    /// </summary>
    public static class WlwKeywordGenerator
    {
        private static readonly char[] WortTrenner =
            { ' ', '\t', '\r', '\n', ',', ';', '/', '\\', '|', '-', '–', '(', ')', '[', ']' };

        /// <summary>
        /// <paramref name="kategoriePfad"/>: der Preisliste-Pfad (Stufen mit '>' getrennt);
        /// <paramref name="bezeichnung"/>: die Artikelbezeichnung; Ergebnis: Keywords durch
        /// Komma getrennt, max. <paramref name="maxKeywords"/> Einträge, nie leer.
        /// </summary>
        public static string Generate(string? kategoriePfad, string? bezeichnung, int maxKeywords = 15)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            void Add(string token)
            {
                token = token.Trim();
                if (token.Length == 0) return;
                if (seen.Add(token)) result.Add(token);
            }
            // Path segments come first and skip the length and digit filters, so they take
            // priority under the maxKeywords cap.
            if (!string.IsNullOrWhiteSpace(kategoriePfad))
                foreach (var s in kategoriePfad.Split('>'))
                    Add(s);
            if (!string.IsNullOrWhiteSpace(bezeichnung))
                foreach (var w in bezeichnung.Split(WortTrenner, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = w.Trim();
                    // Words shorter than three characters and pure digit strings like "100" are
                    // skipped.
                    if (t.Length >= 3 && t.All(char.IsDigit) == false) Add(t);
                }
            var keywords = result.Take(maxKeywords).ToList();
            // The fallback is the whole trimmed description; if there is none, it is "Produkt". A
            // maxKeywords of zero or less also ends up here, so the result is never empty.
            if (keywords.Count == 0)
            {
                var fallback = (bezeichnung ?? "").Trim();
                keywords.Add(fallback.Length == 0 ? "Produkt" : fallback);
            }
            return string.Join(", ", keywords);
        }
    }
}
