/*
 * Finds, suggests and replaces angle-bracket placeholders in note texts. Unbekannte scans with a
 * regex and keeps each unknown token once, in order of first appearance. Vorschlag maps a
 * misspelled or alternative token to one of the five fixed markers. It tries an exact match first,
 * then the Synonyme table, then the closest marker by edit distance below 3. Ersetze swaps the
 * five markers for the given values and tidies spacing. All members are static and share only the
 * fixed tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels;

/// <summary>
/// Platzhalter für Texte in Gesprächsnotizen. Prüfen, Vorschlagen und
/// Ersetzen sind rein und liefern überall dieselben Ergebnisse.
/// </summary>
public static class KonditionsPlatzhalter
{
    /// <summary>Feste Marken.</summary>
    public static IReadOnlyList<string> Bekannte { get; } =
        new[] { "<Firmenname>", "<Webseite>", "<Email>", "<Telefon>", "<Heute>" };

    /// <summary>
    /// Matches '&lt;', then one letter including umlauts and ß, then up to 39 characters that are
    /// neither angle brackets nor line breaks, then '&gt;'. A match therefore spans one line and at
    /// most 41 characters. For example, "&lt;Webseit&gt;" matches, while "&lt; Web&gt;" and
    /// "a&lt;b" do not.
    /// </summary>
    private static readonly Regex UnbekannterPlatzhalter =
        new Regex(@"<[A-Za-zÄÖÜäöüß][^<>\r\n]{0,39}>", RegexOptions.CultureInvariant);

    /// <summary>
    /// Platzhalter im Text, die keine erkennbare Marke sind und durch keine
    /// Angabe ersetzt werden können.
    /// </summary>
    public static IReadOnlyList<string> Unbekannte(string text)
    {
        var ergebnis = new List<string>();
        if (string.IsNullOrEmpty(text)) return ergebnis;
        foreach (System.Text.RegularExpressions.Match m in UnbekannterPlatzhalter.Matches(text))
        {
            var wert = m.Value;
            // Known markers and repeats are skipped, and the Contains check is case-sensitive. So
            // "<Foo> <Foo> <email>" yields ["<Foo>", "<email>"].
            if (Bekannte.Contains(wert) || ergebnis.Contains(wert)) continue;
            ergebnis.Add(wert);
        }
        return ergebnis;
    }

    /// <summary>
    /// Vorschlag für einen unbekannten Platzhalter, mit oder ohne Klammern
    /// (&lt;Webseit&gt; =&gt; &lt;Webseite&gt;).
    /// </summary>
    public static string? Vorschlag(string platzhalter)
    {
        // Trims whitespace, leading '<' and trailing '>', trims again and lowercases. So
        // "<Webseit>", "webseit" and " < Webseit > " all become "webseit".
        var wort = (platzhalter ?? "").Trim().TrimStart('<').TrimEnd('>').Trim().ToLowerInvariant();
        if (wort.Length == 0) return null;
        // An exact match that ignores case returns the marker directly; for example, "email"
        // returns "<Email>".
        foreach (var marke in Bekannte)
            if (Wort(marke) == wort) return marke;
        // The synonym lookup also ignores hyphens, underscores and spaces. For example, "E-Mail
        // Adresse" becomes "emailadresse", which maps to "<Email>".
        if (Synonyme.TryGetValue(wort.Replace("-", "").Replace("_", "").Replace(" ", ""), out var gemeint))
            return gemeint;

        string? besterTreffer = null;
        // Starting at 3 admits only distances 0 to 2, and the strict < keeps the earlier marker in
        // Bekannte on a tie. For example, "webseit" is one edit from "webseite" and yields
        // "<Webseite>"; a word three or more edits from every marker yields null.
        var abstand = 3;
        foreach (var marke in Bekannte)
        {
            var d = Abstand(wort, Wort(marke));
            if (d < abstand) { abstand = d; besterTreffer = marke; }
        }
        return besterTreffer;
    }

    private static string Wort(string marke) =>
        marke.Trim('<', '>').ToLowerInvariant();

    /// <summary>
    /// Computes Levenshtein distance with one reused row. After step i, zeile[j] is the edit cost
    /// from the first i characters of a to the first j characters of b, with unit cost for insert,
    /// delete and substitute. Characters compare exactly, which is why callers lowercase first.
    /// </summary>
    private static int Abstand(string a, string b)
    {
        var zeile = new int[b.Length + 1];
        for (var i = 0; i <= b.Length; i++) zeile[i] = i;
        for (var i = 1; i <= a.Length; i++)
        {
            int diagonal = zeile[0]; zeile[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                int merken = zeile[j];
                zeile[j] = Math.Min(Math.Min(zeile[j] + 1, zeile[j - 1] + 1),
                    diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = merken;
            }
        }
        return zeile[b.Length];
    }

    /// <summary>
    /// Ersetzt die bekannten Platzhalter und räumt übrig gebliebene Doppelleerzeichen auf.
    /// Fehlt eine Angabe, wird der Platzhalter entfernt.
    /// </summary>
    public static string Ersetze(string text, string firmenname = null, string webseite = null,
        string email = null, string telefon = null, DateTime? heute = null)
    {
        // A null text returns "" and an empty text is returned as is.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Each marker is taken by its position in Bekannte and replaced by exact, case-sensitive
        // match, so the order of that array decides which argument fills which marker.
        text = text.Replace(Bekannte[0], firmenname ?? "");
        text = text.Replace(Bekannte[1], webseite ?? "");
        text = text.Replace(Bekannte[2], email ?? "");
        text = text.Replace(Bekannte[3], telefon ?? "");
        // Without heute, the local current date is used, and the dots in "dd.MM.yyyy" are literal
        // characters.
        text = text.Replace(Bekannte[4], (heute ?? DateTime.Now).ToString("dd.MM.yyyy"));
        while (text.Contains("  ")) text = text.Replace("  ", " ");
        // Removes a space left before '.' or ',' and trims both ends. For example, "Ruf <Telefon>
        // ." with no phone becomes "Ruf  .", then "Ruf .", then "Ruf.". This tidying runs even
        // when the text contained no marker.
        return text.Replace(" .", ".").Replace(" ,", ",").Trim();
    }

    // Gängige andere Bezeichnungen und Kurzformen der festen Marken.
    private static readonly Dictionary<string, string> Synonyme = new Dictionary<string, string>
    {
        ["firma"] = "<Firmenname>", ["firmenbezeichnung"] = "<Firmenname>",
        ["unternehmen"] = "<Firmenname>", ["company"] = "<Firmenname>", ["name"] = "<Firmenname>",
        ["website"] = "<Webseite>", ["homepage"] = "<Webseite>", ["internet"] = "<Webseite>",
        ["web"] = "<Webseite>", ["url"] = "<Webseite>", ["webadresse"] = "<Webseite>",
        ["internetseite"] = "<Webseite>",
        ["mail"] = "<Email>", ["emailadresse"] = "<Email>", ["mailadresse"] = "<Email>",
        ["telefonnummer"] = "<Telefon>", ["tel"] = "<Telefon>", ["phone"] = "<Telefon>",
        ["fon"] = "<Telefon>",
        ["datum"] = "<Heute>", ["heutedatum"] = "<Heute>", ["date"] = "<Heute>",
        ["today"] = "<Heute>",
    };
}
