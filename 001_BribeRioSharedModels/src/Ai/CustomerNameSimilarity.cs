/*
 * Compares customer names deterministically. Tokens turns a name into lowercase word tokens with
 * accents and legal forms removed. Score weights each query token's best Damerau-Levenshtein
 * similarity by its length. Rank keeps only candidates scoring at least MinimumScore, one per id,
 * in a stable order. BuildSearchProbes derives up to eight search strings from the same tokens.
 */
using System.Text;

namespace BribeRio.SharedModels.Ai;

/// <summary>
/// Gemeinsamer deterministischer Namensvergleich für kundenbezogene
/// Werkbank-Tools (Lesen und künftig datensparsames Ermitteln). Das Modul
/// übergibt Suchvarianten ausschließlich an die repositoryserverseitigen
/// Allowlist-Operationen; diese Klasse enthält keine Datenbankzugriffe.
/// </summary>
public static class CustomerNameSimilarity
{
    /// <summary>
    /// Meier against Maier scores 1 - 1/5 = 0.8 and is dropped, so one typo in a five-letter name
    /// is not enough for a match.
    /// </summary>
    public const double MinimumScore = 0.82;

    private static readonly HashSet<string> LegalForms = new(StringComparer.Ordinal)
    {
        "gmbh", "ag", "kg", "ug", "mbh", "ek", "gbr"
    };

    public static IReadOnlyList<string> BuildSearchProbes(string query)
    {
        var probes = new List<string>();
        if (!string.IsNullOrWhiteSpace(query)) probes.Add(query.Trim());
        foreach (var token in Tokens(query))
        {
            if (token.Length >= 2) probes.Add(token);
            // Tokens of five or more characters also add a four-character prefix, e.g. Bäcker
            // Schmidt GmbH yields the trimmed input, baecker, baec, schmidt and schm.
            if (token.Length >= 5) probes.Add(token[..4]);
        }
        return probes
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToArray();
    }

    public static double Score(string query, string candidate)
    {
        var search = Tokens(query);
        var offered = Tokens(candidate);
        // A blank name, or one made only of legal forms such as GmbH, has no tokens and scores 0.
        if (search.Length == 0 || offered.Length == 0) return 0;
        // Each query token takes its best match among the candidate's tokens, and multiplying by
        // its length makes long tokens count more in the weighted average.
        var bestPerToken = search.Select(token => token.Length * offered.Max(other => TokenScore(token, other)));
        return bestPerToken.Sum() / search.Sum(token => token.Length);
    }

    public static IReadOnlyList<CustomerNameMatch<T>> Rank<T>(
        string query,
        IEnumerable<T> values,
        Func<T, string> name,
        Func<T, int> id,
        int max = 6)
        => values
            .Select(value => { var display = name(value); return new CustomerNameMatch<T>(value, Score(query, display), display, id(value)); })
            .Where(match => match.Score >= MinimumScore)
            .GroupBy(match => match.StableId)
            .Select(group => group
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(match => match.DisplayName, StringComparer.Ordinal)
                .First())
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(match => match.StableId)
            .Take(Math.Clamp(max, 1, 6))
            .ToArray();

    private static string[] Tokens(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        // Umlauts and ß are spelled out first, so Müller and Mueller give the same token. FormD
        // then splits other accented letters into a base letter and a mark, and the loop below
        // drops the mark.
        var normalized = value.Trim()
            .Replace("ä", "ae", StringComparison.OrdinalIgnoreCase)
            .Replace("ö", "oe", StringComparison.OrdinalIgnoreCase)
            .Replace("ü", "ue", StringComparison.OrdinalIgnoreCase)
            .Replace("ß", "ss", StringComparison.OrdinalIgnoreCase)
            .Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            builder.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : ' ');
        }
        return builder.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => !LegalForms.Contains(token))
            .ToArray();
    }

    private static double TokenScore(string left, string right)
    {
        var maxDistance = Math.Max(left.Length, right.Length);
        return maxDistance == 0 ? 1 : 1 - DamerauLevenshtein(left, right) / (double)maxDistance;
    }

    private static int DamerauLevenshtein(string left, string right)
    {
        var cost = new int[left.Length + 1, right.Length + 1];
        for (var i = 0; i <= left.Length; i++) cost[i, 0] = i;
        for (var j = 0; j <= right.Length; j++) cost[0, j] = j;
        for (var i = 1; i <= left.Length; i++)
            for (var j = 1; j <= right.Length; j++)
            {
                var substitution = left[i - 1] == right[j - 1] ? 0 : 1;
                cost[i, j] = Math.Min(Math.Min(cost[i - 1, j] + 1, cost[i, j - 1] + 1), cost[i - 1, j - 1] + substitution);
                // Swapping two adjacent characters counts as one edit, so ab against ba has
                // distance 1 instead of 2.
                if (i > 1 && j > 1 && left[i - 1] == right[j - 2] && left[i - 2] == right[j - 1])
                    cost[i, j] = Math.Min(cost[i, j], cost[i - 2, j - 2] + 1);
            }
        return cost[left.Length, right.Length];
    }
}
