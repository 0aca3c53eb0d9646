/*
 * Splits user input into distinct search terms, taken from quoted phrases or whitespace-separated
 * words. AlsNummer separately tests whether the whole input reads as one number spread over
 * several parts.
 */
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Suche;

public static class SuchBegriffe
{
    private static readonly Regex _begriffRegex = new Regex("\"([^\"]+)\"|([^\\s]+)", RegexOptions.Compiled);

    public static IReadOnlyList<SuchBegriff> Zerlege(string? eingabe)
    {
        List<SuchBegriff> list = new List<SuchBegriff>();
        if (string.IsNullOrWhiteSpace(eingabe))
        {
            return list;
        }
        HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match item in _begriffRegex.Matches(eingabe))
        {
            string text = (item.Groups[1].Success ? item.Groups[1].Value : item.Groups[2].Value).Trim();
            if (text.Length != 0)
            {
                SuchBegriff suchBegriff = new SuchBegriff(text);
                // Terms whose normalized form is empty are dropped. Duplicates are detected by
                // their normalized form, and the first spelling wins.
                if (suchBegriff.Norm.Length != 0 && hashSet.Add(suchBegriff.Norm))
                {
                    list.Add(suchBegriff);
                }
            }
        }
        return list;
    }

    public static SuchBegriff? AlsNummer(string? eingabe)
    {
        // Rejects input with quotes and input with fewer than two parts. A part without digits may
        // only be up to three letters, the parts must hold at least four digits in total, and the
        // compact form must have at least five characters. For example, AB 12 34 passes the part
        // checks, while 12 34 Kunde fails on Kunde.
        if (string.IsNullOrWhiteSpace(eingabe) || eingabe.Contains('"'))
        {
            return null;
        }
        string[] teile = eingabe.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 2)
        {
            return null;
        }
        int ziffern = 0;
        foreach (string teil in teile)
        {
            int ziffernImTeil = teil.Count(char.IsDigit);
            if (ziffernImTeil == 0)
            {
                if (teil.Length > 3 || !teil.All(char.IsLetter))
                {
                    return null;
                }
            }
            else
            {
                ziffern += ziffernImTeil;
            }
        }
        if (ziffern < 4)
        {
            return null;
        }
        SuchBegriff suchBegriff = new SuchBegriff(eingabe.Trim());
        if (suchBegriff.Nummernform.Length < 5)
        {
            return null;
        }
        return suchBegriff;
    }
}
