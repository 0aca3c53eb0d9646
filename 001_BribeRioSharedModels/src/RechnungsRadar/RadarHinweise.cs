using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Die Hinweise eines Radar-Treffers in der Anzeigeform.
///
/// <para>
/// Mehrere Dateien eines Treffers können denselben Hinweis liefern, jeweils mit ihrem Dateinamen
/// vorn (<see cref="DateiVorn"/>). Derselbe Satz wird nur einmal gezeigt; wie ein mehrfacher Satz
/// mit seiner Anzahl geschrieben wird, entscheidet der Aufrufer.
/// </para>
/// </summary>
public static class RadarHinweise
{
    /// <summary>
    /// Der vorn stehende Dateiname eines Hinweises, wahlweise mit der Seitenangabe eines PDFs:
    /// „re.xml: …", „x.pdf: PDF-Seite 2: …" — der Rest ist der Satz.
    /// </summary>
    private static readonly Regex DateiVorn = new(
        @"^.{1,200}?\.(?i:pdf|xml|png|jpe?g|zip|tiff?|gif|webp|bmp|heic)" +
        @"\s*:\s*(?:PDF-Seite \d+\s*:\s*)?(?<satz>.+)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Die Hinweise in ihrer ersten Reihenfolge, jeder Satz einmal: ein Satz, den nur eine Datei
    /// liefert, steht im Original da; ein mehrfacher Satz ohne Dateiname, geformt von
    /// <paramref name="gruppe"/>.
    /// </summary>
    /// <param name="gruppe">Formt einen mehrfach vorkommenden Satz mit der Zahl seiner
    /// Vorkommen.</param>
    public static List<string> Fasse(IEnumerable<string> hinweise, Func<string, int, string> gruppe)
    {
        // The sentence is the text after a file-name prefix and an optional PDF page, otherwise
        // the whole hint. The lazy .{1,200}? ends the name at the first known extension, e.g.
        // "a.pdf: PDF-Seite 2: Betrag fehlt" gives "Betrag fehlt".
        var hinweiseListe = hinweise
            .Select(h => new { Original = h, Satz = DateiVorn.Match(h) is { Success: true } m
                ? m.Groups["satz"].Value : h })
            .ToList();
        // Every occurrence counts, so the same file repeating a sentence also makes it a group.
        var haeufigkeit = hinweiseListe
            .GroupBy(z => z.Satz)
            .ToDictionary(g => g.Key, g => g.Count());

        var gezeigt = new HashSet<string>();
        var ausgabe = new List<string>();
        foreach (var h in hinweiseListe)
        {
            // The first occurrence fixes the position in the output.
            if (!gezeigt.Add(h.Satz))
            {
                continue;   // derselbe Satz wurde schon gezeigt
            }
            // E.g. "re.xml: X" and "b.pdf: X" become one entry gruppe("X", 2), while a lone
            // "re.xml: Y" keeps its file name.
            ausgabe.Add(haeufigkeit[h.Satz] > 1
                ? gruppe(h.Satz, haeufigkeit[h.Satz])
                : h.Original);
        }
        return ausgabe;
    }
}
