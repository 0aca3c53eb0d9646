using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Community;

/// <summary>Ein Fund im geprüften Text: Stufe, Art und Stelle im Gesamttext (Titel, Zeilenumbruch, Text).</summary>
public sealed record CommunityFund(CommunityFundStufe Stufe, string Art, int Start, int Laenge);

/// <summary>
/// Feste Kontaktangaben, die immer als harter Fund gelten: E-Mail-Adressen, IBANs und
/// Telefonnummern. Läuft die Zeitgrenze eines Musters ab, gilt der ganze Text als Fund.
/// </summary>
public static class CommunityKiPruefung
{
    private static readonly TimeSpan Zeitgrenze = TimeSpan.FromMilliseconds(200);

    private static readonly (string Art, Regex Muster)[] Muster =
    [
        ("E-Mail", new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.CultureInvariant, Zeitgrenze)),
        ("IBAN", new Regex(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){3,7}(?: ?[A-Z0-9]{1,4})?\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, Zeitgrenze)),
        ("Telefonnummer", new Regex(@"(?<!\w)(?:\+|00)?\d[\d /()-]{6,}\d(?!\w)", RegexOptions.CultureInvariant, Zeitgrenze)),
    ];

    public static IEnumerable<(string Art, int Start, int Laenge)> Fundstellen(string text)
    {
        var funde = new List<(string, int, int)>();
        if (string.IsNullOrEmpty(text)) return funde;
        foreach (var (art, muster) in Muster)
        {
            try
            {
                foreach (Match m in muster.Matches(text))
                    funde.Add((art, m.Index, m.Length));
            }
            catch (RegexMatchTimeoutException)
            {
                funde.Add((art, 0, text.Length));
            }
        }
        return funde;
    }
}
