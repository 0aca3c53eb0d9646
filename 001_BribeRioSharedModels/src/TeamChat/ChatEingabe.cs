namespace BribeRio.SharedModels.TeamChat;

/// <summary>
/// Doppelpunkt-Logik des Eingabe-Felds: Verlinken-Wort an der Schreibmarke
/// erkennen, Kurztaste in den Text einsetzen, Suche in mehreren Begriffsfeldern.
/// Rein textbasiert.
/// </summary>
public static class ChatEingabe
{
    /// <summary>Wieviele Zeichen vor der Schreibmarke rückwärts nach dem ':' gesucht wird.</summary>
    public const int Reichweite = 80;

    /// <summary>Mindestlänge eines Suchworts.</summary>
    public const int MindestWort = 2;

    /// <summary>
    /// Order matters here. ArtZu returns the first art containing a word, ArtenFuer lists arts in
    /// this order, and the first word of each row is the one Woerter offers first. Woerter throws
    /// if an art has no row here.
    /// </summary>
    private static readonly (ChatVerlinkArt Art, string[] Woerter)[] Tabelle =
    {
        (ChatVerlinkArt.Beleg, new[] { "beleg", "belege", "dokument", "dokumente", "document" }),
        (ChatVerlinkArt.Rechnung, new[] { "rechnung", "rechnungen", "invoice" }),
        (ChatVerlinkArt.Angebot, new[] { "angebot", "angebote", "offer", "quote" }),
        (ChatVerlinkArt.Auftrag, new[] { "auftrag", "aufträge", "auftragsbestätigung", "order" }),
        (ChatVerlinkArt.Lieferschein, new[] { "lieferschein", "lieferscheine", "delivery" }),
        (ChatVerlinkArt.Gutschrift, new[] { "gutschrift", "gutschriften", "credit" }),
        (ChatVerlinkArt.Bestellung, new[] { "bestellung", "bestellungen", "purchase" }),
        (ChatVerlinkArt.Kunde, new[] { "kunde", "kunden", "customer" }),
        (ChatVerlinkArt.Artikel, new[] { "artikel", "produkt", "produkte", "product", "item" }),
    };

    /// <summary>
    /// Alle anbietbaren Wörter einer Art (kanonisch zuerst), z.B. für die
    /// Flaggenzeile und die Vorschläge unter einem Kärtchen.
    /// </summary>
    public static IReadOnlyList<string> Woerter(ChatVerlinkArt art) =>
        Tabelle.First(t => t.Art == art).Woerter;

    /// <summary>
    /// Art zu einem bereits eingetippten Wort — exakter (normalisierter) Treffer über
    /// den GESAMTEN Wortschatz in Tabellen-Reihenfolge. null, wenn das Wort keine Art hat.
    /// </summary>
    public static ChatVerlinkArt? ArtZu(string wort)
    {
        var n = ChatEmojis.Normalisiere(wort);
        if (n.Length == 0)
            return null;
        foreach (var (art, woerter) in Tabelle)
        {
            if (woerter.Any(w => ChatEmojis.Normalisiere(w) == n))
                return art;
        }
        return null;
    }

    /// <summary>
    /// Alle Arten, von denen ein Wort mit <paramref name="wort"/> beginnt (Tabellen-Reihenfolge,
    /// bei Zweideutigkeit z.B. ":be" erst Beleg, dann Bestellung).
    /// </summary>
    public static IReadOnlyList<ChatVerlinkArt> ArtenFuer(string wort)
    {
        var n = ChatEmojis.Normalisiere(wort);
        // Fewer than two normalised characters offer nothing; ":b" would otherwise match several
        // rows.
        if (n.Length < MindestWort)
            return Array.Empty<ChatVerlinkArt>();
        return Tabelle
            .Where(t => t.Woerter.Any(w => ChatEmojis.Normalisiere(w).StartsWith(n, StringComparison.Ordinal)))
            .Select(t => t.Art)
            .ToList();
    }

    /// <summary>
    /// Ist die Art ein Beleg (ein konkretes Dokument verlinken/suchen)? true bei der
    /// Wildcard und allen Belegarten, false bei Kunde und Artikel.
    /// </summary>
    public static bool IstBeleg(ChatVerlinkArt art) =>
        art is not ChatVerlinkArt.Kunde and not ChatVerlinkArt.Artikel;

    /// <summary>
    /// Passt der Dokumenttyp (aus der Nummer, z.B. "Rechnung" aus "Rechnung 2026-1001")
    /// zur Suchart? Die Wildcard (Beleg) matcht alles; Kunde und Artikel
    /// matchen nie.
    /// </summary>
    public static bool PasstTyp(string? dokumentTyp, ChatVerlinkArt art)
    {
        if (!IstBeleg(art))
            return false;
        if (art == ChatVerlinkArt.Beleg)
            return true;
        // This is a prefix test against the enum name. "Auftragsbestätigung 17" matches Auftrag,
        // and a missing type never matches a specific art.
        return (dokumentTyp ?? "").Trim()
            .StartsWith(art.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sucht rückwärts von <paramref name="schreibmarke"/> max. <see cref="Reichweite"/>
    /// Zeichen nach dem nächsten ':' am Wortanfang (davor Whitespace oder Textanfang; ein
    /// Zeilenumbruch davor bricht ab). Folgt ein Abstand, muss das Wort davor ein
    /// Verlinken-Wort sein, der Rest ist der Suchteil. Ohne Abstand zählt ein
    /// Verlinken-Wort oder ein Piktogramm-Code. null = nichts erkannt.
    /// </summary>
    public static ChatDoppelpunkt? Erkenne(string? text, int schreibmarke)
    {
        if (string.IsNullOrEmpty(text) || schreibmarke <= 0 || schreibmarke > text.Length)
            return null;

        var start = -1;
        // Looks at most 80 characters back, from schreibmarke - 1 down to schreibmarke - 80; a ':'
        // further back is not found.
        for (int schnitt = schreibmarke - 1; schnitt >= 0 && schnitt >= schreibmarke - Reichweite; schnitt--)
        {
            var zeichen = text[schnitt];
            // A colon word never spans lines. A ':' inside a word, as in "12:30", is skipped and
            // the scan continues.
            if (zeichen is '\n' or '\r')
                return null;

            // Wortanfang: Textanfang oder Whitespace davor.
            if (zeichen == ':' && (schnitt == 0 || char.IsWhiteSpace(text[schnitt - 1])))
            {
                start = schnitt;
                break;
            }
        }
        if (start < 0)
            return null;

        var ab = text[(start + 1)..schreibmarke];
        // If nothing is typed after the ':' yet, or whitespace follows it directly, there is no
        // colon word.
        if (ab.Length == 0 || char.IsWhiteSpace(ab[0]))
            return null;

        var raum = ab.IndexOfAny(new[] { ' ', '\t', '\u00A0' });
        if (raum >= 0)
        {
            // Link-Wort ist die Zeichenfolge bis zum ersten Whitespace, der Rest die Suche.
            var link = ab[..raum];
            var suche = ab[(raum + 1)..].Trim();
            // Before a space only an exact linking word counts. Emoji codes take no search part,
            // so ":smile x" gives null.
            return ArtZu(link) is { } linkArt
                ? new ChatDoppelpunkt(start, schreibmarke - start, link, linkArt, suche)
                : null;
        }

        // An exact linking word wins over an emoji code with the same spelling; emoji codes need
        // at least MindestWort characters.
        return ArtZu(ab) is { } art
            ? new ChatDoppelpunkt(start, schreibmarke - start, ab, art, "")
            : ab.Length >= MindestWort && ChatEmojis.IstCodeWort(ab)
                ? new ChatDoppelpunkt(start, schreibmarke - start, ab, null, "")
                : null;
    }

    /// <summary>
    /// Ersetzt <c>text[Start .. Start + Laenge]</c> (d.h. ':' + Wort) durch
    /// <paramref name="neu"/> und liefert den Text plus die neue Schreibmarke danach.
    /// </summary>
    public static (string Text, int Schreibmarke) Ersetze(string text, ChatDoppelpunkt d, string neu)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(d);
        // Laenge is cut to what is left of text, so a text that shrank since Erkenne is still
        // replaced without Remove throwing. Example: ":rech" at Start 0 replaced by "@Rechnung
        // 2026-1001" leaves the caret at 19.
        var laenge = Math.Min(d.Laenge, text.Length - d.Start);
        var ergebnis = text.Remove(d.Start, laenge).Insert(d.Start, neu);
        return (ergebnis, d.Start + neu.Length);
    }

    /// <summary>Die Begriffe einer Popup-Suche (Leerzeichen, Komma, Semikolon: UND).</summary>
    public static IReadOnlyList<string> Begriffe(string? suche)
    {
        // An empty or blank search yields no terms, which Passt treats as matching everything.
        return (suche ?? "")
            .Split(new[] { ' ', '\t', '\u00A0', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(ChatEmojis.Normalisiere)
            .Where(b => b.Length > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Passt der Heuhaufen auf alle Begriffe? Bindestriche dürfen dabei fehlen:
    /// ein Begriff passt auch, wenn er ohne Bindestriche im Heuhaufen ohne Bindestriche steht.
    /// </summary>
    public static bool Passt(string? heuhaufen, IReadOnlyList<string> begriffe)
    {
        if (begriffe.Count == 0)
            return true;
        var roh = ChatEmojis.Normalisiere(heuhaufen);
        // The fallback drops hyphens on both sides, so "20261001" also finds "2026-1001".
        var flach = roh.Replace("-", "", StringComparison.Ordinal);
        return begriffe.All(b =>
            roh.Contains(b, StringComparison.Ordinal) ||
            flach.Contains(b.Replace("-", "", StringComparison.Ordinal), StringComparison.Ordinal));
    }
}
