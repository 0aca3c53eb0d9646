using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Der Codex-CLI-Server-Eintrag in <c>~/.codex/config.toml</c>: <c>[mcp_servers.briberio]</c>
/// (<c>command</c>, <c>args</c>, <c>env</c>) — die feste TOML-Form von Codex, nicht die geteilte
/// JSON-Form.
/// </summary>
/// <remarks>
/// <para>
/// <b>Nur eine rein additive, verlust-freie Bearbeitung.</b> TOML hat Kommentare und freie
/// Formatierung; ein Serializer-Roundtrip würde Unbekanntes und Formatierung verlieren. Deshalb fasst
/// BribeRio außerhalb des eigenen Tabellenabschnitts <c>mcp_servers.briberio</c> <b>kein</b> Byte an;
/// steht dort selbst etwas von Hand, sagt es das Ergebnis.
/// </para>
/// <para>
/// <b>TOML-Form:</b> einfache Anführungszeichen für den Pfad, wo möglich, Basis-Form mit
/// <c>\\</c>-Escapes bei Umgebungswerten. Steht der eigene Eintrag in der <b>mehrzeiligen</b> Form oder
/// von Hand in anderer Schreibweise, erkennt das BribeRio und überschreibt ihn nicht.
/// </para>
/// </remarks>
public static class McpTomlKonfiguration
{
    private const string Tabelle = "mcp_servers";

    private static string Name => "briberio";

    // === Prüfen ===

    /// <summary>
    /// Prüft eine Codex-Konfiguration (<c>null</c> = Datei fehlt): Lesbarkeit, ein von Hand
    /// geschriebener Eintrag, der eigene Abschnitt und dessen Befehl.
    /// </summary>
    public static KiDateiBefund Pruefe(string? inhalt)
    {
        // Missing content counts as an empty file: readable, writable, no entry.
        var a = Analysiere(inhalt ?? "");
        if (!a.Lesbar) return new KiDateiBefund(false, false, false);
        // `mcp_servers.briberio` in anderer Schreibweise als der eigenen Tabelle.
        if (a.VonHand)
            return new KiDateiBefund(true, false, true, a.VonHandBefehl);
        if (!a.Haupt.HasValue) return new KiDateiBefund(true, true, false, null);
        // A multi-line command makes the entry not writable. A url entry reports no command, so
        // callers treat it as a server without a command.
        return new KiDateiBefund(true, !a.BefehlMehrzeilig, true, a.HatUrl ? null : a.Befehl);
    }

    /// <summary>Die Prüfung einer Datei auf der Platte. Fehlt sie, ist nichts eingetragen; nicht lesbar ⇒ unlesbar.</summary>
    public static KiDateiBefund PruefeDatei(string pfad)
    {
        try { return System.IO.File.Exists(pfad) ? Pruefe(System.IO.File.ReadAllText(pfad)) : new KiDateiBefund(true, true, false); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { return new KiDateiBefund(false, false, false); }
    }

    /// <summary>
    /// Ergänzt den BribeRio-Eintrag: <c>command</c>, <c>args = []</c>, <c>env = { … }</c>.
    /// Außerhalb des eigenen Abschnitts wird nichts verändert.
    /// </summary>
    /// <exception cref="FormatException">Die Datei ist unlesbar oder der Eintrag ist von Hand.</exception>
    public static string Ergaenze(string? inhalt, string exePfad,
                                  IReadOnlyDictionary<string, string> umgebung)
    {
        var a = Analysiere(inhalt ?? "");
        if (!a.Lesbar) throw new FormatException("Die Codex-Konfiguration ist unlesbar.");
        // A multi-line command cannot be replaced line by line, so it is treated like a
        // hand-written entry.
        if (a.VonHand || a.BefehlMehrzeilig)
            throw new FormatException("Der Eintrag ist von Hand geschrieben.");
        var nl = KiDateiZugriff.ZeilenendeVon(inhalt);
        var zeilen = new List<Zeile>(a.Zeilen);
        var befehlZeile = "command = " + TomlText(exePfad);
        var argsZeile = "args = []";
        // Die Umgebung kommt als Inline-Tabelle in der eigenen Tabelle.
        var envZeile = "env = { " + string.Join(", ", umgebung.Select(u => SchluesselText(u.Key) + " = " + BasisText(u.Value))) + " }";
        if (a.Haupt is { } haupt)
        {
            int ziel;
            if (a.BefehlZeile is { } bz)
            {
                ziel = bz;
                // The command line is rewritten only when the path differs, and its indentation is
                // kept. A repeated call with the same values then returns identical text, which
                // Eintragen uses to detect "already entered".
                if (!string.Equals(a.Befehl, exePfad, StringComparison.Ordinal))
                    zeilen[bz] = zeilen[bz] with { Text = Einzug(zeilen[bz].Text) + befehlZeile };
            }
            else
            {
                // The command is placed directly under the header. Args and env follow it with the
                // same indentation.
                ziel = haupt + 1;
                EinfuegenNach(zeilen, haupt, befehlZeile, nl);
            }
            var einzug = Einzug(zeilen[ziel].Text);
            int nachZiel = ziel;
            if (a.ArgsZeile is null)
            { EinfuegenNach(zeilen, nachZiel, einzug + argsZeile, nl); nachZiel++; }
            // An existing env, whether an inline key or an [mcp_servers.briberio.env] subtable, is
            // never updated. Adding a second one would define env twice.
            if (!a.HatEnv && umgebung.Count > 0)
                EinfuegenNach(zeilen, nachZiel, einzug + envZeile, nl);
            return Zusammen(zeilen);
        }
        if (zeilen.Count > 0)
        {
            // Die letzte Zeile abschließen, wenn sie nicht mit einem Zeilenende endet, und den
            // Abschnitt durch eine leere Zeile trennen, wenn die letzte Zeile nicht leer ist.
            var letzte = zeilen[^1];
            // Ends the last line first, so the new header never joins it. For empty content
            // nothing is added before the header.
            if (letzte.Ende.Length == 0) zeilen[^1] = letzte with { Ende = nl };
            if (!string.IsNullOrWhiteSpace(letzte.Text)) zeilen.Add(new Zeile("", nl));
        }
        zeilen.Add(new Zeile("[mcp_servers." + Name + "]", nl));
        zeilen.Add(new Zeile(befehlZeile, nl));
        zeilen.Add(new Zeile(argsZeile, nl));
        if (umgebung.Count > 0)
            zeilen.Add(new Zeile(envZeile, nl));
        return Zusammen(zeilen);
    }

    /// <summary>
    /// Entfernt nur den eigenen Server-Ast samt seinen Unterabschnitten. Andere Server und
    /// Nicht-MCP-Abschnitte bleiben byteexakt. Ist der BribeRio-Eintrag von Hand geschrieben,
    /// wird nichts entfernt.
    /// </summary>
    /// <exception cref="FormatException">Die Datei ist unlesbar oder der Eintrag ist von Hand.</exception>
    public static string Entferne(string inhalt, out bool warEingetragen)
    {
        var a = Analysiere(inhalt);
        if (!a.Lesbar) throw new FormatException("Die Codex-Konfiguration ist unlesbar.");
        if (a.VonHand) throw new FormatException("Der Eintrag ist von Hand geschrieben.");
        var weg = new bool[a.Zeilen.Count];
        var koepfe = a.Koepfe.OrderBy(k => k.Zeile).ToList();
        for (int i = 0; i < koepfe.Count; i++)
        {
            if (!IstEigen(koepfe[i].Schluessel)) continue;
            // The own range runs up to the next header of any kind. It therefore takes comments
            // and blank lines standing directly above that header, and it removes subtables such
            // as [mcp_servers.briberio.env] as separate ranges.
            int bis = i + 1 < koepfe.Count ? koepfe[i + 1].Zeile : a.Zeilen.Count;
            for (int z = koepfe[i].Zeile; z < bis; z++) weg[z] = true;
        }
        warEingetragen = weg.Any(w => w);
        // When nothing is removed, the input string is returned unchanged.
        if (!warEingetragen) return inhalt;
        // Stand der eigene Abschnitt am Ende, geht die leere Trennzeile davor mit weg.
        var letzterErhalten = Array.FindLastIndex(weg, w => !w);
        var folge = letzterErhalten + 1;
        // The tail counts as removed when every line after the last kept one is removed. A blank
        // line just before it then goes too, undoing the separator that Ergaenze adds. For
        // example, "a = 1\n\n[mcp_servers.briberio]\n…" becomes "a = 1\n".
        if (letzterErhalten >= 0 && folge < weg.Length && string.IsNullOrWhiteSpace(a.Zeilen[letzterErhalten].Text))
            weg[letzterErhalten] = true;
        return Zusammen(a.Zeilen.Where((_, i) => !weg[i]));
    }

    public static KiDateiErgebnis Eintragen(string pfad, string exePfad,
                                            IReadOnlyDictionary<string, string>? umgebung = null)
    {
        try
        {
            var war = System.IO.File.Exists(pfad) ? System.IO.File.ReadAllText(pfad) : null;
            var befund = Pruefe(war);
            // Unlesbar oder von Hand → nicht überschreiben.
            if (!befund.Lesbar) return new KiDateiErgebnis(pfad, KiAusgang.Unlesbar, "Die Codex-Konfiguration ist unlesbar und wurde nicht verändert.");
            // For a hand-written entry, only a matching command counts as already entered.
            // Anything else is left for the user.
            if (!befund.Schreibbar)
                return KiDateiZugriff.GleicherPfad(befund.Befehl, exePfad)
                    ? new KiDateiErgebnis(pfad, KiAusgang.BereitsEingetragen, "Bereits eingetragen (von Hand).")
                    : new KiDateiErgebnis(pfad, KiAusgang.VonHand, "Der Eintrag „briberio“ ist von Hand geschrieben — bitte dort ändern.");
            // Ein eigener Eintrag ohne Befehl (Internet-Server o.ä.) bleibt unverändert.
            if (befund.EintragVorhanden && befund.Befehl == null)
                return new KiDateiErgebnis(pfad, KiAusgang.Fremd, "Ein eigener Eintrag „briberio“ ohne Befehl (Internet-Server) bleibt, wie er ist.");
            // Without an explicit environment, the default from ClaudeDesktopKonfiguration is
            // used.
            var neu = Ergaenze(war, exePfad, umgebung ?? ClaudeDesktopKonfiguration.StandardUmgebung);
            // Identical text means nothing is written.
            if (string.Equals(war, neu, StringComparison.Ordinal))
                return new KiDateiErgebnis(pfad, KiAusgang.BereitsEingetragen, "Bereits eingetragen.");
            KiDateiZugriff.SchreibeAtomar(pfad, war, neu);
            // Prüfung nach dem Schreiben.
            return KiDateiZugriff.GleicherPfad(PruefeDatei(pfad).Befehl, exePfad)
                ? new KiDateiErgebnis(pfad, KiAusgang.Eingetragen, "Eingetragen.")
                : new KiDateiErgebnis(pfad, KiAusgang.Fehler, "Eintrag geschrieben, aber beim Zurücklesen nicht gefunden.");
        }
        catch (Exception ex) { return new KiDateiErgebnis(pfad, KiAusgang.Fehler, $"Codex-Konfiguration nicht geschrieben: {ex.Message}"); }
    }

    public static KiDateiErgebnis Austragen(string pfad, string exePfad)
    {
        try
        {
            if (!System.IO.File.Exists(pfad))
                return new KiDateiErgebnis(pfad, KiAusgang.NichtEingetragen, "Nicht eingetragen.");
            var war = System.IO.File.ReadAllText(pfad);
            var befund = Pruefe(war);
            if (!befund.Lesbar) return new KiDateiErgebnis(pfad, KiAusgang.Unlesbar, "Die Codex-Konfiguration ist unlesbar und wurde nicht verändert.");
            if (!befund.EintragVorhanden) return new KiDateiErgebnis(pfad, KiAusgang.NichtEingetragen, "Nicht eingetragen.");
            // The foreign-command check comes before the writability check, so a hand-written
            // entry pointing elsewhere reports Fremd.
            if (!KiDateiZugriff.GleicherPfad(befund.Befehl, exePfad))
                return new KiDateiErgebnis(pfad, KiAusgang.Fremd, "Der Eintrag zeigt auf einen anderen Server und bleibt.");
            if (!befund.Schreibbar)
                return new KiDateiErgebnis(pfad, KiAusgang.VonHand, "Der Eintrag „briberio“ ist von Hand geschrieben — bitte dort austragen.");
            var neu = Entferne(war, out var _);
            KiDateiZugriff.SchreibeAtomar(pfad, war, neu);
            return new KiDateiErgebnis(pfad, KiAusgang.Ausgetragen, "Ausgetragen.");
        }
        catch (Exception ex) { return new KiDateiErgebnis(pfad, KiAusgang.Fehler, $"Codex-Konfiguration nicht geschrieben: {ex.Message}"); }
    }

    // === TOML-Text ===

    /// <summary>
    /// Der eigene Eintrag als TOML-Text, so wie <see cref="Ergaenze"/> ihn in eine leere Datei schreibt.
    /// </summary>
    public static string Ausschnitt(string exePfad, IReadOnlyDictionary<string, string> umgebung)
        => Ergaenze(null, exePfad, umgebung);

    /// <summary>Ein TOML-Wert als Zeichenkette — einfach mit <c>'</c>, sonst Basis-Form.</summary>
    public static string TomlText(string text)
    {
        // Steuerzeichen sind in einfachen Anführungszeichen in TOML NICHT erlaubt.
        if (!text.Contains('\'') && !text.Any(c => c < 0x20 && c != '\t') && !text.Contains('\x7F'))
            return "'" + text + "'";
        return BasisText(text);
    }

    // === Analyse ===

    private static Analyse Analysiere(string inhalt)
    {
        var a = new Analyse { Zeilen = Zerlege(inhalt) };
        var stand = new Stand(Zustand.Normal, 0);
        // Before the first header, keys belong to the root table.
        IReadOnlyList<string> tabelle = Array.Empty<string>();
        bool inEigener = false;
        for (int z = 0; z < a.Zeilen.Count; z++)
        {
            var text = a.Zeilen[z].Text;
            // Lines that continue a multi-line string or an open bracket are only scanned for
            // their end, never parsed as keys or headers.
            if (stand.Fortsetzung)
            {
                stand = Durchlaufe(text, 0, stand);
                continue;
            }
            int i = 0;
            UeberspringeLeer(text, ref i);
            if (i >= text.Length || text[i] == '#') continue;
            if (text[i] == '[')
            {
                var kopf = LiesKopf(text, i, z);
                if (kopf == null) { a.Lesbar = false; return a; }
                a.Koepfe.Add(kopf);
                tabelle = kopf.Schluessel;
                // Only keys of the exact two-part table are read as command, args, env or url.
                // Keys inside [mcp_servers.briberio.env] are not.
                inEigener = !kopf.Liste && kopf.Schluessel.Count == 2 && IstEigen(kopf.Schluessel);
                if (IstEigen(kopf.Schluessel))
                {
                    // The array-of-tables form [[mcp_servers.briberio]] is never edited.
                    if (kopf.Liste)
                        a.VonHand = true;
                    else if (kopf.Schluessel.Count == 2)
                    {
                        // A second own table header would define the table twice, so the whole
                        // file counts as unreadable rather than picking one.
                        if (a.Haupt.HasValue) { a.Lesbar = false; return a; }
                        a.Haupt = z;
                    }
                    else if (kopf.Schluessel.Count == 3 && kopf.Schluessel[2] == "env")
                        a.HatEnv = true;
                }
                continue;
            }

            var schluessel = LiesSchluessel(text, ref i);
            UeberspringeLeer(text, ref i);
            // Any line that is neither a header, a comment, nor key = value makes the file
            // unreadable, so nothing is written based on a guess.
            if (schluessel == null || i >= text.Length || text[i] != '=') { a.Lesbar = false; return a; }
            i++;
            UeberspringeLeer(text, ref i);
            var voll = tabelle.Concat(schluessel).ToList();
            if (inEigener)
            {
                switch (schluessel[0])
                {
                    case "command" when schluessel.Count == 1:
                        a.BefehlZeile = z;
                        a.Befehl = LiesZeichenkette(text, i, out _);
                        // LiesZeichenkette returns null for triple quotes. Only that case marks
                        // the command as multi-line; any other unparsable value just leaves Befehl
                        // null.
                        a.BefehlMehrzeilig = a.Befehl == null
                                             && (Beginnt(text, i, "\"\"\"") || Beginnt(text, i, "'''"));
                        break;
                    case "args":
                        // Only the first args line is remembered.
                        a.ArgsZeile ??= z;
                        break;
                    case "env":
                        a.HatEnv = true;
                        break;
                    case "url":
                        a.HatUrl = true;
                        break;
                }
            }
            else if (!IstEigen(tabelle) && voll.Count >= 2 && IstEigen(voll))
            {
                // Dotted Keys oder Inline-Tabelle für den eigenen Server außerhalb der eigenen Tabelle.
                a.VonHand = true;
                // Three parts means a dotted command key. Two parts means an inline table whose
                // command is searched inside it.
                if (voll.Count == 3 && voll[2] == "command")
                    a.VonHandBefehl ??= LiesZeichenkette(text, i, out _);
                else if (voll.Count == 2)
                    a.VonHandBefehl ??= BefehlAusInline(text.Substring(i));
            }
            else if (!IstEigen(tabelle) && voll.Count == 1 && voll[0] == Tabelle
                     && Regex.IsMatch(text.Substring(i), @"\b" + Name + @"\b"))
            {
                // `mcp_servers = { briberio = { … } }` am Wurzelschlüssel.
                a.VonHand = true;
                // The capture stops at the first '}', so only the part of the inline table before
                // any nested brace is searched.
                var treffer = Regex.Match(text.Substring(i), Name + @"\s*=\s*\{([^}]*)\}");
                if (treffer.Success)
                    a.VonHandBefehl ??= BefehlAusInline(treffer.Groups[1].Value);
            }
            stand = Durchlaufe(text, i, stand);
        }
        // A file ending inside a multi-line string or open bracket is unreadable.
        if (stand.Fortsetzung) a.Lesbar = false;
        return a;
    }

    private static bool IstEigen(IReadOnlyList<string> schluessel)
        => schluessel.Count >= 2 && schluessel[0] == Tabelle && schluessel[1] == Name;

    /// <summary>
    /// Each line keeps its own ending ("\r\n", "\n", or "" for a last line without a newline), so
    /// Zusammen rebuilds untouched content byte for byte. For example, "a\r\nb" becomes
    /// ("a","\r\n") and ("b","").
    /// </summary>
    private static List<Zeile> Zerlege(string inhalt)
    {
        var zeilen = new List<Zeile>();
        int anfang = 0;
        for (int i = 0; i < inhalt.Length; i++)
        {
            if (inhalt[i] != '\n') continue;
            // Looks back only inside the current line, so the '\r' is never taken from the
            // previous line. A lone '\r' elsewhere stays part of the text.
            bool cr = i - 1 >= anfang && inhalt[i - 1] == '\r';
            zeilen.Add(new Zeile(inhalt.Substring(anfang, (cr ? i - 1 : i) - anfang), cr ? "\r\n" : "\n"));
            anfang = i + 1;
        }
        if (anfang < inhalt.Length)
            zeilen.Add(new Zeile(inhalt.Substring(anfang), ""));
        return zeilen;
    }

    private static string Zusammen(IEnumerable<Zeile> zeilen)
    {
        var sb = new StringBuilder();
        foreach (var zeile in zeilen) sb.Append(zeile.Text).Append(zeile.Ende);
        return sb.ToString();
    }

    private static void EinfuegenNach(List<Zeile> zeilen, int nach, string text, string nl)
    {
        // A final line without an ending gets one before the insert, so the two lines do not
        // merge.
        if (zeilen[nach].Ende.Length == 0) zeilen[nach] = zeilen[nach] with { Ende = nl };
        zeilen.Insert(nach + 1, new Zeile(text, nl));
    }

    private static string Einzug(string text) => text.Substring(0, text.Length - text.TrimStart().Length);

    private static void UeberspringeLeer(string text, ref int i)
    {
        while (i < text.Length && (text[i] == '\t' || text[i] == ' ')) i++;
    }

    private static bool Beginnt(string text, int i, string folge)
        => text.AsSpan(i).StartsWith(folge, StringComparison.Ordinal);

    private static Kopf? LiesKopf(string text, int i, int zeile)
    {
        bool liste = Beginnt(text, i, "[[");
        i += liste ? 2 : 1;
        var schluessel = LiesSchluessel(text, ref i);
        if (schluessel == null) return null;
        UeberspringeLeer(text, ref i);
        if (!Beginnt(text, i, liste ? "]]" : "]")) return null;
        i += liste ? 2 : 1;
        UeberspringeLeer(text, ref i);
        // Only a comment may follow a header; anything else makes the header invalid.
        if (i < text.Length && text[i] != '#') return null;
        return new Kopf(zeile, schluessel, liste);
    }

    private static List<string>? LiesSchluessel(string text, ref int i)
    {
        var teile = new List<string>();
        while (true)
        {
            UeberspringeLeer(text, ref i);
            if (i >= text.Length) return null;
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                // Multi-line strings are not valid as keys.
                if (Beginnt(text, i, "\"\"\"") || Beginnt(text, i, "'''")) return null;
                var teil = LiesZeichenkette(text, i, out var ende);
                if (teil == null) return null;
                teile.Add(teil);
                i = ende;
            }
            else
            {
                int anfang = i;
                while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '_')) i++;
                if (i == anfang) return null;
                teile.Add(text.Substring(anfang, i - anfang));
            }
            UeberspringeLeer(text, ref i);
            if (i >= text.Length || text[i] != '.') break;
            i++;
        }
        return teile;
    }

    /// <summary>Eine einzeilige TOML-Zeichenkette ab <paramref name="i"/>; <c>null</c> = keine oder ungültig.</summary>
    private static string? LiesZeichenkette(string text, int i, out int ende)
    {
        ende = i;
        UeberspringeLeer(text, ref i);
        if (i >= text.Length || Beginnt(text, i, "\"\"\"") || Beginnt(text, i, "'''")) return null;
        if (text[i] == '\'')
        {
            // Literal strings have no escapes and end at the next single quote.
            int schluss = text.IndexOf('\'', i + 1);
            if (schluss < 0) return null;
            ende = schluss + 1;
            return text.Substring(i + 1, schluss - (i + 1));
        }
        if (text[i] != '"') return null;
        var sb = new StringBuilder();
        for (int k = i + 1; k < text.Length; k++)
        {
            char c = text[k];
            if (c == '"')
            {
                ende = k + 1;
                return sb.ToString();
            }
            if (c != '\\')
            {
                sb.Append(c);
                continue;
            }
            // A trailing backslash with nothing after it makes the string invalid.
            if (++k >= text.Length) return null;
            switch (text[k])
            {
                case '\\': sb.Append('\\'); break;
                case '"': sb.Append('"'); break;
                case 'b': sb.Append('\b'); break;
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'f': sb.Append('\f'); break;
                case 'r': sb.Append('\r'); break;
                case 'e': sb.Append('\u001B'); break;
                case 'u':
                case 'U':
                {
                    int laenge = text[k] == 'u' ? 4 : 8;
                    if (k + 1 + laenge > text.Length
                        || !int.TryParse(text.AsSpan(k + 1, laenge), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)
                        || code > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF)
                        return null;
                    sb.Append(char.ConvertFromUtf32(code));
                    k += laenge;
                    break;
                }
                default:
                    return null;
            }
        }
        // No closing quote on this line means the string is invalid.
        return null;
    }

    private static string? BefehlAusInline(string wert)
    {
        var treffer = Regex.Match(wert, @"(?:^|[{,\s])command\s*=\s*");
        if (!treffer.Success) return null;
        return LiesZeichenkette(wert, treffer.Index + treffer.Length, out _);
    }

    /// <summary>
    /// Läuft über den Rest einer Zeile und merkt sich offene mehrzeilige Zeichenketten und
    /// offene Klammern, die in die nächste Zeile reichen.
    /// </summary>
    private static Stand Durchlaufe(string text, int i, Stand stand)
    {
        var (modus, tiefe) = stand;
        while (i < text.Length)
        {
            switch (modus)
            {
                case Zustand.MehrzeiligBasis:
                {
                    int ende = EndeMehrzeiligBasis(text, i);
                    if (ende < 0) return new Stand(modus, tiefe);
                    i = ende;
                    modus = Zustand.Normal;
                    break;
                }
                case Zustand.MehrzeiligLiteral:
                {
                    int schluss = text.IndexOf("'''", i, StringComparison.Ordinal);
                    if (schluss < 0) return new Stand(modus, tiefe);
                    i = schluss + 3;
                    while (i < text.Length && text[i] == '\'') i++;
                    modus = Zustand.Normal;
                    break;
                }
                default:
                {
                    char c = text[i];
                    // Outside strings, '#' starts a comment that ends the line.
                    if (c == '#') return new Stand(modus, tiefe);
                    if (Beginnt(text, i, "\"\"\""))
                    {
                        modus = Zustand.MehrzeiligBasis;
                        i += 3;
                    }
                    else if (Beginnt(text, i, "'''"))
                    {
                        modus = Zustand.MehrzeiligLiteral;
                        i += 3;
                    }
                    else if (c == '"' || c == '\'')
                    {
                        if (LiesZeichenkette(text, i, out var nach) == null)
                            return new Stand(Zustand.Normal, tiefe);
                        i = nach;
                    }
                    else
                    {
                        // Brackets and braces share one depth counter, which never drops below
                        // zero.
                        if (c == '[' || c == '{') tiefe++;
                        else if (c == ']' || c == '}') tiefe = Math.Max(0, tiefe - 1);
                        i++;
                    }
                    break;
                }
            }
        }
        return new Stand(modus, tiefe);
    }

    private static int EndeMehrzeiligBasis(string text, int i)
    {
        for (int k = i; k < text.Length; k++)
        {
            // A backslash skips the next character, so \" never closes the string.
            if (text[k] == '\\')
                k++;
            else if (Beginnt(text, k, "\"\"\""))
            {
                k += 3;
                while (k < text.Length && text[k] == '"') k++;
                return k;
            }
        }
        return -1;
    }

    private static string BasisText(string text)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\t': sb.Append("\\t"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                default:
                    if (c < ' ' || c == '\x7F')
                        sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Keys made only of ASCII letters, digits, '-' and '_' stay bare; all others are quoted.
    /// </summary>
    private static string SchluesselText(string schluessel)
        => schluessel.Length > 0 && schluessel.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')
            ? schluessel
            : BasisText(schluessel);

    private sealed record Zeile(string Text, string Ende);

    private sealed record Kopf(int Zeile, IReadOnlyList<string> Schluessel, bool Liste);

    private sealed class Analyse
    {
        /// <summary>Etwas von Hand eingetragen — Tabellenliste, dotted keys oder <c>mcp_servers</c>-Wurzelform.</summary>
        public bool VonHand;
        public string? VonHandBefehl;
        /// <summary>Der eigene Server-Tabellenkopf. <c>null</c> = noch nicht da.</summary>
        public int? Haupt;
        public string? Befehl;
        /// <summary>Die Zeile des <c>command</c>-Schlüssels in der eigenen Tabelle.</summary>
        public int? BefehlZeile;
        public bool BefehlMehrzeilig;
        /// <summary>Die Zeile des <c>args</c>-Schlüssels in der eigenen Tabelle.</summary>
        public int? ArgsZeile;
        public bool HatEnv;
        /// <summary>Eine <c>url</c> statt der Datei-Form (Internet-Server o.ä.).</summary>
        public bool HatUrl;
        public List<Zeile> Zeilen = new();
        public List<Kopf> Koepfe = new();
        public bool Lesbar = true;
    }

    private readonly record struct Stand(Zustand Modus, int Tiefe)
    {
        /// <summary>
        /// Continuation holds while inside a multi-line string or while brackets remain open.
        /// </summary>
        public bool Fortsetzung => Modus != Zustand.Normal || Tiefe > 0;
    }

    private enum Zustand
    {
        Normal = 0,
        MehrzeiligBasis = 1,
        MehrzeiligLiteral = 2,
    }
}
