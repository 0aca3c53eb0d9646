/*
 * Decides whether an analysis result lists products and collects their ids. The table must be
 * non-empty, come from the product source, and have an id column. The ids then come from that
 * column in row order, without duplicates, and if none can be read as an int, the shared negative
 * result is returned.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.Database.Analyse.Ki;

public sealed record ProduktAnzeigeErkennung(bool Zutreffend, IReadOnlyList<int> ProduktIds)
{
    public static readonly ProduktAnzeigeErkennung Keine = new(false, Array.Empty<int>());
}

public static class AnalyseKiProduktErkennung
{
    /// <summary>
    /// Matched case-insensitively after trimming; the first matching column from the left wins.
    /// </summary>
    private static readonly string[] IdSpaltenNamen = { "id", "produktid", "produkt_id" };
    /// <summary>
    /// Matches "from produkte", "FROM ki.produkte" or from "produkte. The word boundary rejects
    /// names such as produkte_alt or produktekategorie.
    /// </summary>
    private static readonly Regex ProdukteQuelleRegex = new(@"from\s+(ki\.)?""?produkte\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static ProduktAnzeigeErkennung VersucheErkennen(AnalyseKiTabelle tabelle)
    {
        if (tabelle == null || tabelle.Spalten.Count == 0 || tabelle.Zeilen.Count == 0)
            return ProduktAnzeigeErkennung.Keine;

        if (!IstProduktQuelle(tabelle))
            return ProduktAnzeigeErkennung.Keine;

        int idSpalte = FindeIdSpalte(tabelle.Spalten);
        if (idSpalte < 0)
            return ProduktAnzeigeErkennung.Keine;

        var ids = new List<int>();
        var gesehen = new HashSet<int>();
        foreach (var zeile in tabelle.Zeilen)
        {
            // Rows too short to reach the id column are skipped, not rejected.
            if (zeile.Count <= idSpalte)
                continue;

            // The first occurrence keeps its position and duplicates are dropped, so ids 5, 3, 5
            // give [5, 3].
            if (TryZuInt(zeile[idSpalte], out int id) && gesehen.Add(id))
                ids.Add(id);
        }

        if (ids.Count == 0)
            return ProduktAnzeigeErkennung.Keine;

        return new ProduktAnzeigeErkennung(true, ids);
    }

    private static bool IstProduktQuelle(AnalyseKiTabelle t)
    {
        // A Quelle of exactly "produkte", trimmed and case-insensitive, decides directly. Any
        // other Quelle falls through to the filter text check.
        if (!string.IsNullOrWhiteSpace(t.Quelle) && string.Equals(t.Quelle.Trim(), "produkte", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrEmpty(t.FilterBeschreibung))
            return ProdukteQuelleRegex.IsMatch(t.FilterBeschreibung);

        return false;
    }

    private static int FindeIdSpalte(IReadOnlyList<string> spalten)
    {
        for (int i = 0; i < spalten.Count; i++)
        {
            var s = spalten[i]?.Trim();
            if (string.IsNullOrEmpty(s))
                continue;

            foreach (var kandidat in IdSpaltenNamen)
            {
                if (string.Equals(s, kandidat, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }

        return -1;
    }

    private static bool TryZuInt(object? wert, out int id)
    {
        id = 0;
        switch (wert)
        {
            case null:
                return false;

            case int i:
                id = i;
                return true;

            case short s:
                id = s;
                return true;

            // A long outside the int range fails this guard and goes to the default case, where
            // int.TryParse also fails.
            case long l when l >= int.MinValue && l <= int.MaxValue:
                id = (int)l;
                return true;

            default:
                // Strings with surrounding whitespace or a sign parse, so " 12 " gives 12. Text
                // with a decimal point, such as "5.0", does not.
                return int.TryParse(wert.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }
    }
}
