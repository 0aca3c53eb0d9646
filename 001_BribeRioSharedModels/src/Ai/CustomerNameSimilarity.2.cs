/*
 * Matches customer names for the AI search by reducing them to normalized tokens and comparing
 * them token by token. Score weights each query token's best edit-distance similarity by the
 * token's length. Rank uses Score to filter, deduplicate and order candidates, and
 * BuildSearchProbes derives search strings from the same tokens.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text;

namespace BribeRio.SharedModels.Ai
{
    /// <summary>
    /// Robustes Namensmatching für KI-Kundensuche. Umlaute werden umschrieben, diakritische
    /// Zeichen entfernt und Rechtsformen beim Vergleich ignoriert; Tippfehler werden über die
    /// Damerau-Levenshtein-Distanz je Token toleriert.
    /// </summary>
    public static class CustomerNameSimilarity
    {
        /// <summary>
        /// One wrong letter in a five-letter token scores 0.8 on its own, which is below this
        /// threshold.
        /// </summary>
        public const double MinimumScore = 0.82;

        private static readonly HashSet<string> LegalForms =
            new(StringComparer.Ordinal) { "gmbh", "ag", "kg", "ug", "mbh", "ek", "gbr" };

        /// <summary>
        /// Returns the trimmed raw query, every normalized token of two or more characters, and the
        /// first four characters of tokens with five or more. The list is deduplicated ignoring
        /// case and capped at eight entries, so "Müller Bau GmbH" gives "Müller Bau GmbH",
        /// "mueller", "muel" and "bau".
        /// </summary>
        public static IReadOnlyList<string> BuildSearchProbes(string query)
        {
            List<string> probes = [];
            if (!string.IsNullOrWhiteSpace(query)) probes.Add(query.Trim());
            foreach (string token in Tokens(query))
            {
                if (token.Length >= 2) probes.Add(token);
                if (token.Length >= 5) probes.Add(token[..4]);
            }
            return probes.Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray();
        }

        /// <summary>
        /// Extra candidate tokens do not lower the score, so the measure is not symmetric. Example:
        /// "Meier Bau" against "Maier Bau" scores (5 × 0.8 + 3 × 1) / 8 = 0.875.
        /// </summary>
        public static double Score(string? query, string? candidate)
        {
            string[] wanted = Tokens(query);
            string[] offered = Tokens(candidate);
            if (wanted.Length == 0 || offered.Length == 0) return 0;
            int total = wanted.Sum(x => x.Length);
            return wanted.Sum(w => w.Length * offered.Max(o => TokenScore(w, o))) / total;
        }

        /// <summary>
        /// Liefert die Treffer ab <see cref="MinimumScore"/>, je stabiler ID nur den besten,
        /// absteigend nach Score sortiert.
        /// </summary>
        public static IReadOnlyList<CustomerNameMatch<T>> Rank<T>(
            string? query,
            IEnumerable<T> values,
            Func<T, string?> name,
            Func<T, int> id,
            int max = 6)
            => values
                .Select(v =>
                {
                    // name and id are called once per value. max is clamped to between 1 and 6.
                    string? displayName = name(v);
                    return new CustomerNameMatch<T>(v, Score(query, displayName), displayName, id(v));
                })
                .Where(x => x.Score >= MinimumScore)
                // Dubletten desselben Datensatzes: die bessere Treffervariante bleibt sichtbar.
                .GroupBy(x => x.StableId)
                .Select(g => g.OrderByDescending(x => x.Score).ThenBy(x => x.DisplayName,
                    StringComparer.OrdinalIgnoreCase).ThenBy(x => x.DisplayName, StringComparer.Ordinal).First())
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                // Gleichstände werden über die stabile ID deterministisch sortiert.
                .ThenBy(x => x.StableId)
                .Take(Math.Clamp(max, 1, 6))
                .ToArray();

        private static string[] Tokens(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return [];
            // Umlauts are spelled out before the FormD decomposition; other accented letters are
            // then split into a base letter and a combining mark, and the marks are dropped below.
            string normalized = value.Trim()
                .Replace("ä", "ae", StringComparison.OrdinalIgnoreCase)
                .Replace("ö", "oe", StringComparison.OrdinalIgnoreCase)
                .Replace("ü", "ue", StringComparison.OrdinalIgnoreCase)
                .Replace("ß", "ss", StringComparison.OrdinalIgnoreCase)
                .Normalize(NormalizationForm.FormD);
            var chars = new StringBuilder(normalized.Length);
            foreach (char character in normalized)
            {
                if (char.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    chars.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
            }
            // Legal forms are compared after lowercasing, so GmbH is removed as well.
            return chars.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(token => !LegalForms.Contains(token))
                .ToArray();
        }

        private static double TokenScore(string left, string right)
        {
            int maxLength = Math.Max(left.Length, right.Length);
            return maxLength == 0
                ? 1
                : 1 - DamerauLevenshtein(left, right) / (double)maxLength;
        }

        /// <summary>
        /// Computes the restricted (optimal string alignment) Damerau-Levenshtein distance, so
        /// "mueller" and "muelelr" are 1 apart.
        /// </summary>
        private static int DamerauLevenshtein(string left, string right)
        {
            int[,] distance = new int[left.Length + 1, right.Length + 1];
            for (int i = 0; i <= left.Length; i++) distance[i, 0] = i;
            for (int j = 0; j <= right.Length; j++) distance[0, j] = j;
            for (int i = 1; i <= left.Length; i++)
            {
                for (int j = 1; j <= right.Length; j++)
                {
                    int cost = left[i - 1] == right[j - 1] ? 0 : 1;
                    distance[i, j] = Math.Min(Math.Min(distance[i - 1, j] + 1, distance[i, j - 1] + 1),
                        distance[i - 1, j - 1] + cost);
                    if (i > 1 && j > 1 && left[i - 1] == right[j - 2] && left[i - 2] == right[j - 1])
                        distance[i, j] = Math.Min(distance[i, j], distance[i - 2, j - 2] + 1);
                }
            }
            return distance[left.Length, right.Length];
        }
    }
}
