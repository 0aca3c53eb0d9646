/*
 * Builds a comma-separated keyword list from a category path split at '>' and from the words of a
 * designation. Blanks and case-insensitive duplicates are dropped, and the first spelling and its
 * order are kept.
 */
namespace BribeRio.SharedModels.Export;

public static class WlwKeywordGenerator
{
    public static string Generate(string? kategoriePfad, string? bezeichnung, int maxKeywords = 15)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string? token)
        {
            var t = (token ?? "").Trim();
            if (t.Length == 0) return;
            if (seen.Add(t)) result.Add(t);
        }

        if (!string.IsNullOrWhiteSpace(kategoriePfad))
            foreach (var part in kategoriePfad.Split('>'))
                Add(part);

        if (!string.IsNullOrWhiteSpace(bezeichnung))
        {
            foreach (var word in bezeichnung.Split(WortTrenner, StringSplitOptions.RemoveEmptyEntries))
            {
                var w = word.Trim();
                // Example: the path "Werkzeug > Bohrer" with "HSS-Bohrer 10mm" gives "Werkzeug,
                // Bohrer, HSS, 10mm". The second "Bohrer" is a duplicate and is dropped.
                if (w.Length < 3 || w.All(char.IsDigit)) continue;
                Add(w);
            }
        }

        var kw = result.Take(maxKeywords).ToList();
        // The result is never empty. With no tokens, or with maxKeywords of zero or less, the
        // trimmed designation (e.g. "ab") is used, or "Produkt" if it is blank.
        if (kw.Count == 0)
            kw.Add((bezeichnung ?? "").Trim() is { Length: > 0 } b ? b : "Produkt");

        return string.Join(", ", kw);
    }

    private static readonly char[] WortTrenner =
        [' ', '\t', '\r', '\n', ',', ';', '/', '\\', '|', '-', '–', '(', ')', '[', ']'];
}
