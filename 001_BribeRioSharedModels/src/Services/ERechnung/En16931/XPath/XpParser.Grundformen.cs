/*
 * Parses the primary expressions of the grammar: string and numeric literals, variable references,
 * parenthesized expressions, the context item `.` and function calls. Each case advances the
 * shared token cursor `_i` past what it consumes.
 */
namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal sealed partial class XpParser
{
    private XpAusdruck Primaer()
    {
        var token = this.Jetzt;
        switch (token.Art)
        {
            case XpTokenArt.Text:
                this._i++;
                return new XpLiteral(token.Wert);
            case XpTokenArt.Zahl:
                this._i++;
                // The literal's type follows the token's spelling: an exponent gives a double, a
                // dot gives a decimal via XpDezimal.TryParse, and anything else gives a long, so
                // `1e2`, `1.5` and `15` produce three different literal kinds.
                if (token.Wert.IndexOfAny(['e', 'E']) >= 0)
                    return new XpLiteral(double.Parse(token.Wert, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture));
                if (token.Wert.Contains('.'))
                    return XpDezimal.TryParse(token.Wert, out var dez)
                        ? new XpLiteral(dez)
                        : throw this.Fehler("Zahl");
                return new XpLiteral(long.Parse(token.Wert, System.Globalization.CultureInfo.InvariantCulture));
            case XpTokenArt.Variable:
                this._i++;
                return new XpVariable(token.Wert);
            case XpTokenArt.Symbol when token.Wert == "(":
                this._i++;
                // `()` is the empty sequence; a non-empty parenthesis returns its inner expression
                // unwrapped, so `(a, b)` yields the XpFolge built by Ausdruck.
                if (this.IstSymbol(")")) { this._i++; return new XpFolge(new List<XpAusdruck>()); }
                var innen = this.Ausdruck();
                this.Erwarte(")");
                return innen;
            case XpTokenArt.Symbol when token.Wert == ".":
                this._i++;
                return new XpKontextItem();
            // A name directly followed by `(` is a call, and both tokens are skipped at once.
            // Arguments are parsed with Einzel, so commas separate arguments instead of forming a
            // sequence. An `fn:` prefix is dropped, so `fn:count` and `count` produce the same
            // call.
            case XpTokenArt.Name when this.Danach.Art == XpTokenArt.Symbol && this.Danach.Wert == "(":
                this._i += 2;
                var argumente = new List<XpAusdruck>();
                if (!this.IstSymbol(")"))
                {
                    argumente.Add(this.Einzel());
                    while (this.IstSymbol(","))
                    {
                        this._i++;
                        argumente.Add(this.Einzel());
                    }
                }
                this.Erwarte(")");
                return new XpAufruf(token.Wert.StartsWith("fn:", StringComparison.Ordinal)
                    ? token.Wert[3..] : token.Wert, argumente);
        }
        throw this.Fehler("Ausdruck erwartet, gefunden „" + token.Wert + "“");
    }
}
