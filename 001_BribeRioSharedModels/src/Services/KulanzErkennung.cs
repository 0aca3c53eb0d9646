/*
 * Checks item texts for a bare "kulanz" marker and whether that marker is framed as a full waiver.
 * Kern strips edge punctuation, collapses whitespace and lowercases each text, then the result is
 * compared exactly. A marker counts as a full waiver when its trimmed text starts and ends with
 * the same technical character or with a matching bracket pair.
 */
namespace BribeRio.SharedModels.Services;

public readonly struct KulanzBefund
{
    public KulanzBefund(bool hatMarker, bool istVollverzicht)
    {
        HatMarker = hatMarker;
        IstVollverzicht = istVollverzicht;
    }

    public bool HatMarker { get; }
    public bool IstVollverzicht { get; }
}

public static class KulanzErkennung
{
    public const string Kernwort = "kulanz";

    private const string Randzeichen =
        "_*#~=+-–—.,:;!?|/\\<>[]{}()\"'«»„“”‚‘’·•　";

    private const string Technikzeichen = "_*#~=";

    private static readonly (char Auf, char Zu)[] Klammerpaare =
    {
        ('[', ']'), ('<', '>'), ('{', '}'),
    };

    /// <summary>
    /// Uses Bezeichnung, or CustomLabel when Bezeichnung is blank, and skips null positions. A null
    /// collection yields the default result.
    /// </summary>
    public static KulanzBefund Pruefe(IEnumerable<DokumentPositionSnapshot> positionen)
        => PruefeTexte(positionen?
            .Where(p => p != null)
            .Select(p => string.IsNullOrWhiteSpace(p.Bezeichnung) ? p.CustomLabel : p.Bezeichnung));

    public static string Kern(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        string s = text.Trim();
        int links = 0;
        int rechts = s.Length - 1;

        while (links <= rechts && Randzeichen.IndexOf(s[links]) >= 0) links++;
        while (rechts >= links && Randzeichen.IndexOf(s[rechts]) >= 0) rechts--;

        // Text made only of edge characters, such as "***", leaves nothing.
        if (rechts < links) return string.Empty;

        var innen = new System.Text.StringBuilder(rechts - links + 1);
        // Runs of inner whitespace collapse to one space, so "Ku  Lanz" becomes "ku lanz".
        bool zuletztLeer = false;
        for (int i = links; i <= rechts; i++)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c))
            {
                if (!zuletztLeer) innen.Append(' ');
                zuletztLeer = true;
            }
            else
            {
                innen.Append(char.ToLowerInvariant(c));
                zuletztLeer = false;
            }
        }
        return innen.ToString();
    }

    public static bool IstKulanzMarker(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A cheap substring check before the core string is built.
        if (text.IndexOf(Kernwort, StringComparison.OrdinalIgnoreCase) < 0) return false;
        return string.Equals(Kern(text), Kernwort, StringComparison.Ordinal);
    }

    public static bool IstVollverzichtMarker(string text)
    {
        if (!IstKulanzMarker(text)) return false;

        string s = (text ?? string.Empty).Trim();
        // At least one character is needed on each side of the word.
        if (s.Length < Kernwort.Length + 2) return false;

        char links = s[0], rechts = s[s.Length - 1];

        // For example, "#kulanz#" and "[kulanz]" qualify, but "*kulanz_" does not.
        if (links == rechts && Technikzeichen.IndexOf(links) >= 0) return true;

        foreach (var paar in Klammerpaare)
        {
            if (links == paar.Auf && rechts == paar.Zu) return true;
        }
        return false;
    }

    public static KulanzBefund PruefeTexte(IEnumerable<string> texte)
    {
        if (texte == null) return default;

        bool hatMarker = false;
        foreach (string t in texte)
        {
            if (!IstKulanzMarker(t)) continue;
            hatMarker = true;
            // Stops at the first full-waiver marker; otherwise it reports only whether any marker
            // was seen.
            if (IstVollverzichtMarker(t)) return new KulanzBefund(true, true);
        }
        return new KulanzBefund(hatMarker, false);
    }
}
