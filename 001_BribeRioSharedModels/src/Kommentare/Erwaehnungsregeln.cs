using System.Text;

namespace BribeRio.SharedModels.Kommentare;

/// <summary>
/// Erwaehnungen mit <c>@Name</c> in Kommentaren, als reiner Code: aus dem Text werden die
/// Erwaehnten gelesen, der Abgleich mit den gespeicherten Erwaehnungen gerechnet und der
/// Auszug fuer die Benachrichtigung gekuerzt.
/// </summary>
/// <remarks>
/// Der Name im Text endet nicht am Leerzeichen: ein Name aus mehreren Woertern wird als
/// Ganzes erkannt, der laengste passende Name wird zuerst versucht.
/// </remarks>
public static class Erwaehnungsregeln
{
    /// <summary>Hoechstlaenge des Auszugs aus dem Kommentar.</summary>
    public const int AuszugLaenge = 300;

    /// <summary>Hoechstlaenge des Objekttitels.</summary>
    public const int TitelLaenge = 200;

    /// <summary>Hoechstzahl der Vorschlaege beim Tippen.</summary>
    public const int HoechstensVorschlaege = 8;

    /// <summary>
    /// The backward scan in AktiveSuche covers at most this many characters after the @. An @
    /// further back than that ends the search with null.
    /// </summary>
    private const int SucheHoechstens = 40;
    /// <summary>
    /// Characters that may stand directly before an @ so it still counts as a word start: opening
    /// brackets, quote marks, guillemets and '&lt;'.
    /// </summary>
    private const string VorDemAt = "([{\"'„“‚‘«»<";

    // ================= Schreiben =================

    /// <summary>
    /// Das Wort vor dem Cursor, solange es eine Erwaehnung ist: ein <c>@</c> am Wortanfang,
    /// dahinter ein gerade angefangener Name aus hoechstens drei Woertern.
    /// </summary>
    public static ErwaehnungsSuche? AktiveSuche(string text, int caret)
    {
        // caret is the index just after the last typed character, so 0 means nothing lies before
        // it.
        if (string.IsNullOrEmpty(text) || caret <= 0 || caret > text.Length)
        {
            return null;
        }
        // Walks back from the caret over at most SucheHoechstens + 1 characters, which is the @
        // plus a search word of up to 40 characters.
        for (var i = caret - 1; i >= 0 && caret - i <= SucheHoechstens + 1; i--)
        {
            var c = text[i];
            // A mention never reaches across a line break.
            if (c is '\n' or '\r')
            {
                return null;
            }

            if (c == '@')
            {
                if (!AmWortanfang(text, i))
                {
                    return null;          // name@beispiel ist eine Mail-Adresse, keine Erwaehnung
                }
                // The search word excludes the @ and ends at the caret. It is empty right after
                // typing "@", and Vorschlaege then lists members alphabetically.
                var s = text[(i + 1)..caret];
                if (s.StartsWith(" ", StringComparison.Ordinal) || s.Contains("  ", StringComparison.Ordinal))
                {
                    return null;          // Leerzeichen direkt nach dem @ oder doppelt: keine Erwaehnung
                }
                // Hoechstens zwei Leerzeichen im Suchwort.
                return s.Count(char.IsWhiteSpace) <= 2 ? new ErwaehnungsSuche(i, s) : null;
            }
        }
        return null;
    }

    /// <summary>Die Mitglieder, die zum Suchwort passen: Treffer am Namensanfang zuerst.</summary>
    public static IReadOnlyList<Erwaehnbar> Vorschlaege(
        IEnumerable<Erwaehnbar> mitglieder, string? suche, int hoechstens = HoechstensVorschlaege)
    {
        var liste = Gueltige(mitglieder).ToList();
        // The search word is simplified the same way as the names, so "jose" finds "José" and
        // "strasse" finds "Straße".
        var s = Einfach(suche ?? "").Trim();
        if (s.Length == 0)
        {
            return liste.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(hoechstens).ToList();
        }
        // Rank 0 means a match at the name start, 1 at a word start, 2 anywhere inside. Members
        // ranked -1 drop out, and ties go alphabetically.
        return liste.Select(m => (m, rang: Trefferrang(Einfach(m.Name), s)))
            .Where(x => x.rang >= 0)
            .OrderBy(x => x.rang).ThenBy(x => x.m.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(hoechstens).Select(x => x.m).ToList();
    }

    /// <summary>Das Suchwort wird zum Namen; ein Leerzeichen dahinter sitzt schon.</summary>
    public static (string Text, int Cursor) Einfuegen(
        string? text, ErwaehnungsSuche suche, int caret, string name)
    {
        ArgumentNullException.ThrowIfNull(suche);
        var quelle = text ?? "";
        // Clamping keeps a stale Start or caret from throwing after the text has changed, and it
        // ensures bis is never below von.
        var von = Math.Clamp(suche.Start, 0, quelle.Length);
        var bis = Math.Clamp(caret, von, quelle.Length);
        var rest = quelle[bis..];
        // Folgt kein Leerzeichen, wird eines angehaengt; sonst springt der Cursor dahinter.
        var platz = rest.Length == 0 || !char.IsWhiteSpace(rest[0]);
        var wort = "@" + (name ?? "").Trim() + (platz ? " " : "");
        return (quelle[..von] + wort + rest, von + wort.Length + (platz ? 0 : 1));
    }

    // ================= Auswertung =================

    /// <summary>
    /// Die Erwaehnten, in der Reihenfolge ihres Vorkommens.
    /// </summary>
    public static IReadOnlyList<ErwaehnungsTreffer> Finde(string? text, IEnumerable<Erwaehnbar> mitglieder)
    {
        var treffer = new List<ErwaehnungsTreffer>();
        if (string.IsNullOrEmpty(text))
        {
            return treffer;
        }
        // Names come longest first, so "@Anna Berg" is found as the full name before the first
        // name "Anna".
        var namen = Namen(mitglieder);
        if (namen.Count == 0)
        {
            return treffer;
        }
        var pos = 0;
        while (pos < text.Length)
        {
            var at = text.IndexOf('@', pos);
            if (at < 0)
            {
                break;
            }
            // An @ inside a word, as in a mail address, is skipped.
            if (!AmWortanfang(text, at))
            {
                pos = at + 1;
                continue;
            }
            var passend = namen.FirstOrDefault(n => PasstAb(text, at + 1, n.Name));
            // When no name matches, FirstOrDefault yields the default tuple, whose Person is null.
            if (passend.Person is null)
            {
                pos = at + 1;
                continue;
            }
            // The length includes the @.
            treffer.Add(new ErwaehnungsTreffer(at, passend.Name.Length + 1, passend.Person));
            // Scanning resumes after the matched name, so hits never overlap and come in ascending
            // order. Teile relies on this.
            pos = at + 1 + passend.Name.Length;
        }
        return treffer;
    }

    /// <summary>
    /// Die Treffer als Personenliste (Schluessel id), je Person ein Eintrag; der Verfasser
    /// selbst entfaellt.
    /// </summary>
    public static IReadOnlyList<Guid> Personen(string? text, IEnumerable<Erwaehnbar> mitglieder, Guid ohne)
    {
        // Distinct keeps the first occurrence, so the order of first mention is preserved.
        return Finde(text, mitglieder).Select(t => t.Person.Id)
            .Where(id => id != Guid.Empty && id != ohne)
            .Distinct().ToList();
    }

    /// <summary>Der Text in Anzeigestuecke: normaler Text und erwaehnte Personen.</summary>
    public static IReadOnlyList<TextTeil> Teile(string? text, IEnumerable<Erwaehnbar> mitglieder)
    {
        var teile = new List<TextTeil>();
        if (string.IsNullOrEmpty(text))
        {
            return teile;
        }
        var stand = 0;
        foreach (var treffer in Finde(text, mitglieder))
        {
            // Joining all parts gives back the text unchanged.
            if (treffer.Start > stand)
            {
                teile.Add(new TextTeil(text[stand..treffer.Start], null));
            }
            teile.Add(new TextTeil(text.Substring(treffer.Start, treffer.Laenge), treffer.Person));
            stand = treffer.Start + treffer.Laenge;
        }
        if (stand < text.Length)
        {
            teile.Add(new TextTeil(text[stand..], null));
        }
        return teile;
    }

    /// <summary>
    /// Die gespeicherten Erwaehnungen mit den jetzt erwaehnten Personen abgleichen.
    /// Neu: Personen ohne vorhandene Zeile. Weg: offene Zeilen, deren Person nicht mehr
    /// erwaehnt wird.
    /// </summary>
    public static ErwaehnungsAbgleich Abgleich(
        IEnumerable<KommentarErwaehnung>? vorhanden, IEnumerable<Guid>? jetzt)
    {
        var zeilen = (vorhanden ?? []).Where(z => z != null).ToList();
        var personen = (jetzt ?? []).Where(g => g != Guid.Empty).Distinct().ToList();
        // Any existing row counts, a completed one too, so a person is not added again once
        // completed.
        var neu = personen.Where(p => zeilen.All(z => z.UserId != p)).ToList();
        // Only open rows are removed. Completed rows stay even when the person is no longer
        // mentioned.
        var weg = zeilen.Where(z => z.IstOffen && !personen.Contains(z.UserId))
            .Select(z => z.Id).ToList();
        return new ErwaehnungsAbgleich(neu, weg);
    }

    /// <summary>
    /// Die Antwort bekommt den Namen des Verfassers mit "@" vorangestellt, sofern sie ihn
    /// nicht schon nennt.
    /// </summary>
    public static string Antwort(string? text, IEnumerable<Erwaehnbar> mitglieder, Guid verfasser)
    {
        var rest = (text ?? "").Trim();
        var liste = Gueltige(mitglieder).ToList();
        var mensch = liste.FirstOrDefault(m => m.Id == verfasser);
        // An unknown author, or one already mentioned, leaves the trimmed text as it is.
        if (mensch is null || Finde(rest, liste).Any(f => f.Person.Id == verfasser))
        {
            return rest;
        }
        // For empty text the result is "@Name " with a trailing space.
        return "@" + mensch.Name + " " + rest;
    }

    /// <summary>Der Auszug: Leerraum zusammengezogen und auf <see cref="AuszugLaenge"/> gekuerzt.</summary>
    public static string Auszug(string? text) =>
        Kuerze(string.Join(" ", (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), AuszugLaenge);

    /// <summary>Der Titel des Objekts, auf <see cref="TitelLaenge"/> gekuerzt.</summary>
    public static string Titel(string? titel) => Kuerze((titel ?? "").Trim(), TitelLaenge);

    // ================= intern =================

    /// <summary>
    /// Was zur Person gehoert: mit Id und Name, ohne Leerstellen an den Raendern. Und je Person
    /// nur ein Eintrag, mit dem zuerst gelesenen Namen.
    /// </summary>
    private static IEnumerable<Erwaehnbar> Gueltige(IEnumerable<Erwaehnbar> mitglieder) =>
        (mitglieder ?? [])
        .Where(m => m is not null && m.Id != Guid.Empty && !string.IsNullOrWhiteSpace(m.Name))
        .GroupBy(m => m.Id).Select(g => g.First() with { Name = g.First().Name.Trim() });

    /// <summary>Das erste Wort des Namens.</summary>
    private static string Vorname(string name) => name.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];

    /// <summary>
    /// Die Namen, die im Text stehen duerfen: die vollen Namen, dazu wo eindeutig der Vorname;
    /// das laengste zuerst.
    /// </summary>
    private static List<(string Name, Erwaehnbar Person)> Namen(IEnumerable<Erwaehnbar> mitglieder)
    {
        var liste = Gueltige(mitglieder).ToList();
        var namen = liste.Select(m => (m.Name, Person: m)).ToList();
        // Der Vorname allein zaehlt nur, wo er unter den Mitgliedern eindeutig ist und
        // nicht schon als Name vorkommt.
        foreach (var m in liste)
        {
            // Single-word names are already in the list as full names.
            if (m.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
            {
                continue;
            }
            var vorname = Vorname(m.Name);
            // Counts the first words of all members. With "Anna Berg" and "Anna Kurz", "Anna"
            // alone matches neither.
            var eindeutig = liste.Count(x => string.Equals(Vorname(x.Name), vorname,
                StringComparison.CurrentCultureIgnoreCase)) == 1;
            // This also stops the same first name from being added twice.
            var frei = namen.All(n => !string.Equals(n.Name, vorname, StringComparison.CurrentCultureIgnoreCase));
            if (eindeutig && frei)
            {
                namen.Add((vorname, m));
            }
        }
        // The sort is stable, so names of equal length keep their order.
        return namen.OrderByDescending(n => n.Name.Length).ToList();
    }

    private static bool PasstAb(string text, int ab, string name)
    {
        if (string.IsNullOrEmpty(name) || ab + name.Length > text.Length)
        {
            return false;
        }
        // The text is compared as typed, not simplified, so accents must match here even though
        // suggestions ignore them.
        if (string.Compare(text, ab, name, 0, name.Length, StringComparison.CurrentCultureIgnoreCase) != 0)
        {
            return false;
        }
        var nach = ab + name.Length;
        // The name must end at a word boundary. "@Anna" does not match inside "@Annabell" or
        // "@Anna-Lena", but does match in "@Anna,".
        return nach == text.Length || !(char.IsLetterOrDigit(text[nach]) || text[nach] == '_' || text[nach] == '-');
    }

    private static bool AmWortanfang(string text, int at) =>
        at == 0 || char.IsWhiteSpace(text[at - 1]) || VorDemAt.IndexOf(text[at - 1]) >= 0;

    internal static string Einfach(string s)
    {
        // ß wird zu ss, Akzente fallen weg, alles klein.
        var zerlegt = s.Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var ohneAkzente = new StringBuilder(zerlegt.Length);
        foreach (var c in zerlegt)
        {
            // After FormD, accents are separate non-spacing marks, so dropping them turns "é" into
            // "e".
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                ohneAkzente.Append(c);
            }
        }
        // The result can be longer than the input ("ß" becomes "ss"), so its indexes do not map
        // back to the original text. It is only used for ranking.
        return ohneAkzente.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// The result is never longer than laenge. Example: 301 characters with laenge 300 give 299
    /// characters plus "…". The laenge must be at least 1.
    /// </summary>
    private static string Kuerze(string s, int laenge) =>
        s.Length <= laenge ? s : s[..(laenge - 1)].TrimEnd() + "…";

    /// <summary>Anfang vor Wortanfang vor Teiltreffer, sonst -1.</summary>
    internal static int Trefferrang(string name, string s)
    {
        if (name.StartsWith(s, StringComparison.Ordinal))
        {
            return 0;
        }
        // A substring match needs at least two characters, so a single letter only matches at a
        // name or word start.
        return name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => w.StartsWith(s, StringComparison.Ordinal))
            ? 1
            : s.Length >= 2 && name.Contains(s, StringComparison.Ordinal)
                ? 2
                : -1;
    }
}
