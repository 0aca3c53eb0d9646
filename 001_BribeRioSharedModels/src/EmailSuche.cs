using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Eine Such-Anfrage des Mail-Postkorbs: Freitext-Eingabe inklusive Feld-Kürzeln,
/// in Begriffe und Varianten zerlegt.
///
/// - <b>Deutsche Umlaute</b> finden auch ASCII-Schreibweisen: "München" findet
///   auch "muenchen" (äöüß ↔ ae oe ue ss).
/// - <b>Feldbereiche</b> schränken den Begriff auf Absender, Empfänger, Betreff,
///   Text oder Anlagen ein.
/// </summary>
public static class EmailSuchAnfrage
{
    public const int MaxBegriffe = 8;

    /// <summary>
    /// Zerlegt eine Suchanfrage in höchstens <see cref="MaxBegriffe"/> Begriffe. Unbekannte
    /// Feld-Kürzel werden nicht als Feld gewertet, sondern als Freitext: "schreiner: rechnung"
    /// sucht die zwei Teile "schreiner:" (kein passendes Kürzel, wird wörtlich gesucht)
    /// und "rechnung" getrennt. Anführungszeichen klammern eine Wortgruppe zu einem
    /// Begriff: "Такси Москва" sucht die Phrase.
    ///
    /// Ohne Feld-Kürzel gilt <paramref name="vorgabe"/>.
    /// </summary>
    public static IReadOnlyList<EmailSuchBegriff> Zerlege(
        string? eingabe,
        EmailSuchFelder vorgabe = EmailSuchFelder.Alle)
    {
        var begriffe = new List<EmailSuchBegriff>();
        if (string.IsNullOrWhiteSpace(eingabe)) return begriffe;
        // A default of Keine would restrict every term to no field, so it is widened to Alle.
        if (vorgabe == EmailSuchFelder.Keine) vorgabe = EmailSuchFelder.Alle;

        var text = eingabe!;
        var vorhanden = new HashSet<string>(StringComparer.Ordinal);
        // Holds the field of a prefix that stands alone, as in "von: meier", until the next term
        // takes it.
        EmailSuchFelder? feldnachSeparator = null;
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && IstTrenner(text[i])) i++;
            if (i >= text.Length) break;

            // "kürzel:" am Wortanfang schränkt den folgenden Begriff ein, gilt für ein Wort.
            // "feld: wert" bedeutet dasselbe feld wie "feld:wert".
            var feld = feldnachSeparator ?? vorgabe;
            // Cleared here so that a pending field applies to exactly one term.
            feldnachSeparator = null;
            var n = i;
            while (n < text.Length && char.IsLetter(text[n])) n++;
            // At least one letter must come before the colon. An unknown prefix leaves i
            // unchanged, so "schreiner:" is read as an ordinary word because ':' is not a
            // separator.
            if (n < text.Length && n > i && text[n] == ':' &&
                Kuerzel.TryGetValue(text[i..n], out var gewaehltes))
            {
                i = n + 1;
                if (i >= text.Length || IstTrenner(text[i]))
                    feldnachSeparator = gewaehltes;
                else
                    feld = gewaehltes;
            }
            // A bare prefix produces no term of its own. A trailing "von:" at the end of the input
            // is dropped.
            if (feldnachSeparator is not null) continue;

            string wort;
            bool phrase;
            if (text[i] == '"')
            {
                var ende = text.IndexOf('"', i + 1);
                // An unclosed quote takes the rest of the input as the phrase.
                wort = ende < 0 ? text[(i + 1)..] : text[(i + 1)..ende];
                i = ende < 0 ? text.Length : ende + 1;
                // Runs of whitespace inside the quotes shrink to single spaces: "  a   b " becomes
                // "a b".
                wort = string.Join(" ", wort.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                phrase = true;
            }
            else
            {
                var ende = i;
                while (ende < text.Length && !IstTrenner(text[ende]) && text[ende] != '"') ende++;
                wort = text[i..ende];
                i = ende;
                phrase = false;
            }

            // Empty quotes give an empty word, which is skipped.
            if (wort.Length == 0) continue;
            var schluessel = wort.ToLowerInvariant() + '\u0001' + (int)feld;
            if (!vorhanden.Add(schluessel)) continue; // "rechnung rechnung Rechnung" sucht einmal
            begriffe.Add(new EmailSuchBegriff(wort, feld, phrase, Varianten(wort)));
            // Duplicates are skipped before this count is reached, so up to eight distinct terms
            // are kept.
            if (begriffe.Count >= MaxBegriffe) break; // Suchanfragen werden klein gehalten
        }
        return begriffe;
    }

    /// <summary>
    /// Der Begriff selbst plus seine deutsche ASCII-Schreibweise ("München" → "muenchen",
    /// "Muenchen" → "münchen"), damit jede übliche Tippweise trifft. Umlaute gewinnen:
    /// enthält der Begriff äöüß, wird nur in ae/oe/ue/ss zurückgeschrieben, nicht
    /// zusätzlich "aeöe". E-Mail-Adressen, Zahlen und Dateinamen-Endungen lässt die
    /// Rückschreibung unangetastet.
    /// </summary>
    public static IReadOnlyList<string> Varianten(string begriff)
    {
        var varianten = new List<string> { begriff };
        // The original casing stays as the first variant; only the counterpart is lower-case.
        var klein = begriff.ToLowerInvariant();
        string? gegenstueck = null;
        if (klein.IndexOfAny(new[] { 'ä', 'ö', 'ü', 'ß' }) >= 0)
        {
            gegenstueck = klein.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        }
        else if (!klein.Any(c => c == '@' || c == '.' || c == '/' || char.IsDigit(c)) &&
                 (klein.Contains("ae") || klein.Contains("oe") || klein.Contains("ue") || klein.Contains("ss")))
        {
            // For example, "Strasse" becomes "straße" and "Muenchen" becomes "münchen".
            gegenstueck = klein.Replace("ae", "ä").Replace("oe", "ö").Replace("ue", "ü").Replace("ss", "ß");
        }
        if (gegenstueck is not null && !string.Equals(gegenstueck, klein, StringComparison.Ordinal))
            varianten.Add(gegenstueck);
        return varianten;
    }

    /// <summary>
    /// Alle Varianten eines Begriffssatzes ohne Dubletten, längste zuerst.
    /// </summary>
    public static IReadOnlyList<string> AlleVarianten(IEnumerable<EmailSuchBegriff> begriffe)
        => begriffe.SelectMany(b => b.Varianten)
                   .Where(v => v.Length > 0)
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .OrderByDescending(v => v.Length)
                   .ToList();

    private static bool IstTrenner(char c) => char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '(' || c == ')';

    /// <summary>
    /// Kürzel der Feld-Einschränkung "kürzel:begriff", ohne Groß-/Kleinschreibung.
    /// "von" ist Absender, "an" Empfänger; daneben gelten englische und russische Kürzel.
    /// </summary>
    private static readonly Dictionary<string, EmailSuchFelder> Kuerzel =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["von"] = EmailSuchFelder.Absender, ["from"] = EmailSuchFelder.Absender, ["от"] = EmailSuchFelder.Absender,
            ["an"] = EmailSuchFelder.Empfaenger, ["to"] = EmailSuchFelder.Empfaenger, ["cc"] = EmailSuchFelder.Empfaenger, ["кому"] = EmailSuchFelder.Empfaenger,
            ["betreff"] = EmailSuchFelder.Betreff, ["subject"] = EmailSuchFelder.Betreff, ["тема"] = EmailSuchFelder.Betreff,
            ["text"] = EmailSuchFelder.Text, ["body"] = EmailSuchFelder.Text, ["текст"] = EmailSuchFelder.Text,
            ["anhang"] = EmailSuchFelder.Anhaenge, ["attachment"] = EmailSuchFelder.Anhaenge, ["вложение"] = EmailSuchFelder.Anhaenge,
        };
}

/// <summary>
/// Mischt Ergebnisse mehrerer Variantenabfragen zu einer Seite: neueste zuerst,
/// dann Id absteigend. Danach werden <c>skip</c> Treffer übersprungen und höchstens
/// <c>take</c> Mails zurückgegeben.
/// </summary>
public static class EmailSuchSeiten
{
    /// <summary>
    /// A negative skip or take counts as zero, and null pages are ignored.
    /// </summary>
    public static IReadOnlyList<EmailReceivedModel> Mische(
        IEnumerable<IReadOnlyList<EmailReceivedModel>> seiten, int skip, int take)
        => (seiten ?? Enumerable.Empty<IReadOnlyList<EmailReceivedModel>>())
                 .Where(s => s is not null)
                 .SelectMany(s => s)
                 .GroupBy(m => m.Id)
                 .Select(g => g.First())
                 .OrderByDescending(m => m.Datum)
                 .ThenByDescending(m => m.Id)
                 .Skip(Math.Max(0, skip))
                 .Take(Math.Max(0, take))
                 .ToList();
}

/// <summary>
/// Such-Muster mit klassischen LIKE-Platzhaltern: <c>%</c> steht für beliebige Zeichen,
/// <c>_</c> für genau eines. Platzhalter im Suchbegriff selbst werden maskiert, damit
/// sie wörtlich gesucht werden.
/// </summary>
public static class EmailSuchMuster
{
    /// <summary>
    /// These frame one JSON attachment entry: "FileName":" before the term and ","ContentType":
    /// after it, with % on both ends.
    /// </summary>
    private const string DateinameVorspann = "%\"FileName\":\"%";
    private const string SqlDateinameNachspann = "%\",\"ContentType\":%";
    /// <summary>
    /// The comma is reserved in PostgREST filters, so the single-character wildcard '_' matches it
    /// instead.
    /// </summary>
    private const string PostgrestDateinameNachspann = "%\"_\"ContentType\":%";

    /// <summary>Muster für "enthält": "%begriff%".</summary>
    public static string SqlEnthaelt(string begriff) => "%" + SqlMaskiere(begriff) + "%";

    /// <summary>Muster für einen Dateinamen in der Anlagen-Liste.</summary>
    public static string SqlDateiname(string begriff)
        => DateinameVorspann + SqlMaskiere(begriff) + SqlDateinameNachspann;

    public static string PostgrestEnthaelt(string begriff)
        => "%" + PostgrestMaskiere(begriff) + "%";

    public static string PostgrestDateiname(string begriff)
        => DateinameVorspann + PostgrestMaskiere(begriff) + PostgrestDateinameNachspann;

    // Der SQL-Pfad maskiert mit dem Escape-Zeichen `~`, der PostgREST-Pfad mit Backslash.
    private static string SqlMaskiere(string? s) => (s ?? "")
        .Replace("~", "~~")
        .Replace("%", "~%")
        .Replace("_", "~_")
        .Replace("[", "~[");

    private static string PostgrestMaskiere(string? s)
    {
        var sb = new System.Text.StringBuilder((s ?? "").Length + 4);
        foreach (var c in s ?? "")
        {
            switch (c)
            {
                // Backslash is the escape character on this path, so a literal one must be
                // doubled.
                case '\\': sb.Append("\\\\"); break;
                case '%': sb.Append("\\%"); break;
                case '_': sb.Append("\\_"); break;
                // Im PostgREST-Filter reservierte Zeichen werden durch den Platzhalter `_` ersetzt.
                case '(': case ')': case '*': case ',':
                    // The term can then also match any other character at that spot: "a(b" matches
                    // "axb".
                    sb.Append('_');
                    break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}
