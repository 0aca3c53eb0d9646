/*
 * Entry point and lexer of the XPath parser. Lies creates a parser whose constructor tokenizes the
 * whole text up front into a list ending with an Ende token, then parses one Ausdruck and rejects
 * any tokens left over. The parse methods walk that list through the cursor `_i`. The namespace
 * map resolves prefixes in node tests, and the source text is used only in error messages.
 */
using System.Text;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

/// <summary>
/// Übersetzt Ausdrücke in die `Xp`-Bäume.
///
/// Grammatik laut der W3C-Empfehlung „XML Path Language (XPath) 2.0“.
/// </summary>
internal sealed partial class XpParser
{
    private XpParser(string text, IReadOnlyDictionary<string, XNamespace> ns)
    {
        this._ns = ns;
        this._text = text;
        this._token = Zerlege(text);
    }

    public static XpAusdruck Lies(string text, IReadOnlyDictionary<string, XNamespace> ns)
    {
        var p = new XpParser(text, ns);
        var ergebnis = p.Ausdruck();
        // Requiring Ende after the top-level Ausdruck rejects trailing input such as `a b`, which
        // would otherwise parse as just `a`.
        if (p.Jetzt.Art != XpTokenArt.Ende)
            throw p.Fehler("unerwartet „" + p.Jetzt.Wert + "“");
        return ergebnis;
    }

    // --------------------------------------------------------- Zeichenweise Zerlegung

    // Ein Name beginnt mit einem Buchstaben oder „_“.
    private static bool NameAnfang(char c) => char.IsLetter(c) || c == '_';

    // Danach folgen Buchstaben, Ziffern und „-._·“.
    private static bool NameZeichen(char c)
        => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or '\u00B7';

    private static List<XpToken> Zerlege(string t)
    {
        var ziel = new List<XpToken>();
        var i = 0;
        while (true)
        {
            while (i < t.Length && char.IsWhiteSpace(t[i])) i++;              // Leerzeichen sind frei
            // XPath-Kommentare `(: … :)` werden übersprungen.
            if (i + 1 < t.Length && t[i] == '(' && t[i + 1] == ':')
            {
                var schluss = t.IndexOf(":)", i + 2, StringComparison.Ordinal);
                // An unclosed comment consumes the rest of the text instead of raising an error.
                i = schluss < 0 ? t.Length : schluss + 2;
                continue;
            }
            if (i >= t.Length) break;

            var stelle = i;
            var c = t[i];
            // Both quote characters delimit strings, so `'it''s'` yields it's. A missing closing
            // quote throws XpFehler with the start offset.
            if (c == '"' || c == '\'')
            {
                var wert = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= t.Length)
                        throw new XpFehler("XPST0003", "Text ohne Ende bei " + stelle);
                    if (t[i] != c) { wert.Append(t[i++]); continue; }
                    if (i + 1 < t.Length && t[i + 1] == c) { wert.Append(c); i += 2; continue; } // "" ist ein "
                    i++;
                    break;
                }
                ziel.Add(new XpToken(XpTokenArt.Text, wert.ToString(), stelle));
                continue;
            }
            // Numbers start with a digit or with a dot followed by a digit, so `.5` is a number
            // while `.` and `..` fall through to the symbols.
            if (char.IsDigit(c) || (c == '.' && i + 1 < t.Length && char.IsDigit(t[i + 1])))
            {
                while (i < t.Length && char.IsDigit(t[i])) i++;
                if (i < t.Length && t[i] == '.')
                {
                    i++;
                    while (i < t.Length && char.IsDigit(t[i])) i++;
                }
                // The exponent is taken only when digits follow the optional sign: `1e5` is one
                // token, but in `2e` the `e` is left to be read as a name.
                if (i < t.Length && (t[i] == 'E' || t[i] == 'e'))
                {
                    var probe = i + 1;
                    if (probe < t.Length && (t[probe] == '+' || t[probe] == '-')) probe++;
                    if (probe < t.Length && char.IsDigit(t[probe]))
                    {
                        i = probe;
                        while (i < t.Length && char.IsDigit(t[i])) i++;
                    }
                }
                ziel.Add(new XpToken(XpTokenArt.Zahl, t[stelle..i], stelle));
                continue;
            }
            if (c == '$')
            {
                i++;
                var name = LiesName(t, ref i)
                    ?? throw new XpFehler("XPST0003", "Variablenname fehlt bei " + stelle);
                ziel.Add(new XpToken(XpTokenArt.Variable, name, stelle));
                continue;
            }
            if (NameAnfang(c))
            {
                var name = LiesName(t, ref i)!;
                ziel.Add(new XpToken(XpTokenArt.Name, name, stelle));
                continue;
            }

            string? symbol = null;
            // Two-character symbols are tried before their one-character prefixes, so `//`, `..`,
            // `::`, `!=`, `<=` and `>=` are never split.
            foreach (var s in new[] { "//", "..", "::", "!=", "<=", ">=", "/", ".", "(", ")", "[", "]", ",", "@", "|", "=", "<", ">", "+", "-", "*", "?" })
            {
                if (string.CompareOrdinal(t, i, s, 0, s.Length) == 0) { symbol = s; break; }
            }
            if (symbol is null)
                throw new XpFehler("XPST0003", "unbekanntes Zeichen „" + c + "“ bei " + i);
            ziel.Add(new XpToken(XpTokenArt.Symbol, symbol, stelle));
            i += symbol.Length;
        }
        ziel.Add(new XpToken(XpTokenArt.Ende, "", t.Length));
        return ziel;
    }

    private static string? LiesName(string t, ref int i)
    {
        // Returns null when no name starts at i; otherwise advances i past the name. Names include
        // `-` and `.`, so `a-b` is one name and subtraction needs spaces, as in `a - b`.
        if (i >= t.Length || !NameAnfang(t[i])) return null;
        var von = i;
        while (i < t.Length && NameZeichen(t[i])) i++;
        // `präfix:name` ist ein einzelner Name, `präfix::` jedoch die Achse.
        if (i + 1 < t.Length && t[i] == ':' && t[i + 1] != ':')
        {
            // `p:*` stays one token for namespace wildcards. A colon followed by anything other
            // than a name start or `*` ends the name before it, and the lone `:` then fails as an
            // unknown character.
            if (t[i + 1] == '*') { i += 2; }
            else if (NameAnfang(t[i + 1]))
            {
                i++;
                while (i < t.Length && NameZeichen(t[i])) i++;
            }
        }
        return t[von..i];
    }

    // ------------------------------------------------------------- Folge der Bausteine

    private readonly List<XpToken> _token;
    private readonly IReadOnlyDictionary<string, XNamespace> _ns;
    private readonly string _text;
    /// <summary>
    /// Cursor into _token shared by all parse methods; Jetzt reads it, and Weiter reads and
    /// advances it.
    /// </summary>
    private int _i;

    private XpToken Jetzt => this._token[this._i];
    /// <summary>
    /// Clamped to the last token, the Ende token, so one-token lookahead at the end stays inside
    /// the list.
    /// </summary>
    private XpToken Danach => this._token[Math.Min(this._i + 1, this._token.Count - 1)];

    private XpToken Weiter() => this._token[this._i++];

    private bool IstSymbol(string s) => this.Jetzt.Art == XpTokenArt.Symbol && this.Jetzt.Wert == s;
    private bool IstName(string s) => this.Jetzt.Art == XpTokenArt.Name && this.Jetzt.Wert == s;

    private void Erwarte(string symbol)
    {
        if (!this.IstSymbol(symbol))
            throw this.Fehler("„" + symbol + "“ erwartet, gefunden „" + this.Jetzt.Wert + "“");
        this._i++;
    }

    /// <summary>
    /// Each parse error reports the current token's offset together with the whole expression text.
    /// </summary>
    private XpFehler Fehler(string text)
        => new("XPST0003", text + " (Stelle " + this.Jetzt.Stelle + " in „" + this._text + "“)");

}
