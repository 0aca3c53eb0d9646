/*
 * Recursive-descent parser that builds Xp expression trees, with one method per precedence level
 * from comma sequences down through quantifiers, logic, comparisons, arithmetic, union, cast,
 * signs and paths to single steps, which fall back to Primaer. Each level parses its operands with
 * the next tighter level, so `a or b and c` groups as `a or (b and c)` and `a | b * c` as `(a | b)
 * * c`. All methods share the cursor `_i`: they look at Jetzt and Danach, consume tokens by
 * incrementing `_i` or calling Weiter, and raise errors through Fehler.
 */
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal sealed partial class XpParser
{
    // ---------------------------------------------------- Sätze und Ausdrücke

    private XpAusdruck Ausdruck()
    {
        var glieder = new List<XpAusdruck> { this.Einzel() };
        while (this.IstSymbol(","))
        {
            this._i++;
            glieder.Add(this.Einzel());
        }
        // A single operand is returned as is, and only two or more comma-separated operands are
        // wrapped, so `a, b` gives an XpFolge of a and b while `a` gives just a.
        return glieder.Count == 1 ? glieder[0] : new XpFolge(glieder);
    }

    private XpAusdruck Einzel()
    {
        // `some`/`every` und `for` sind Schlüsselwörter nur in Verbindung mit einer Variablen und `if`
        // nur zusammen mit der öffnenden Klammer. Als Elementname – etwa `/some` – lesen sie sich anders.
        if ((this.IstName("every") || this.IstName("some")) && this.Danach.Art == XpTokenArt.Variable)
        {
            // Weiter consumes the keyword, and its text picks the quantifier: true for every,
            // false for some.
            var jedes = this.Weiter().Wert == "every";
            var bindungen = new List<(string, XpAusdruck)>();
            // Each binding is `$name in` followed by an Einzel, so a comma after it starts the
            // next binding, e.g. `some $a in A, $b in B satisfies C` gives two bindings.
            do
            {
                if (bindungen.Count > 0) this._i++;              // "," überspringen
                var variable = this.Weiter();
                if (variable.Art != XpTokenArt.Variable) throw this.Fehler("Variable erwartet");
                if (!this.IstName("in")) throw this.Fehler("„in“ erwartet");
                this._i++;
                bindungen.Add((variable.Wert, this.Einzel()));
            }
            while (this.IstSymbol(","));
            if (!this.IstName("satisfies")) throw this.Fehler("„satisfies“ erwartet");
            this._i++;
            // The satisfies clause is also an Einzel, so a comma after it ends the quantifier
            // rather than extending its condition.
            return new XpQuantor(jedes, bindungen, this.Einzel());
        }
        if (this.IstName("for") && this.Danach.Art == XpTokenArt.Variable)
        {
            // Only the keyword is skipped here; the binding loop reads variables exactly as for
            // quantifiers, and the body after `return` is parsed with Einzel.
            this._i++;
            var bindungen = new List<(string, XpAusdruck)>();
            do
            {
                if (bindungen.Count > 0) this._i++;
                var variable = this.Weiter();
                if (variable.Art != XpTokenArt.Variable) throw this.Fehler("Variable erwartet");
                if (!this.IstName("in")) throw this.Fehler("„in“ erwartet");
                this._i++;
                bindungen.Add((variable.Wert, this.Einzel()));
            }
            while (this.IstSymbol(","));
            if (!this.IstName("return")) throw this.Fehler("„return“ erwartet");
            this._i++;
            return new XpFuer(bindungen, this.Einzel());
        }
        if (this.IstName("if") && this.Danach.Art == XpTokenArt.Symbol && this.Danach.Wert == "(")
        {
            this._i++;
            this.Erwarte("(");
            // The condition is a full Ausdruck because the parentheses delimit it; both branches
            // are required and are parsed with Einzel, so `if (c) then a` without else fails.
            var bedingung = this.Ausdruck();
            this.Erwarte(")");
            if (!this.IstName("then")) throw this.Fehler("„then“ erwartet");
            this._i++;
            var dann = this.Einzel();
            if (!this.IstName("else")) throw this.Fehler("„else“ erwartet");
            this._i++;
            return new XpWenn(bedingung, dann, this.Einzel());
        }
        return this.Oder();
    }

    private XpAusdruck Oder()
    {
        var links = this.Und();
        // Repeated `or` builds a left-leaning chain, so `a or b or c` gives XpLogik(XpLogik(a, b),
        // c). The last argument is false for or here and true for and in Und.
        while (this.IstName("or"))
        {
            this._i++;
            links = new XpLogik(links, this.Und(), false);
        }
        return links;
    }

    private XpAusdruck Und()
    {
        var links = this.Vergleich();
        while (this.IstName("and"))
        {
            this._i++;
            links = new XpLogik(links, this.Vergleich(), true);
        }
        return links;
    }

    // `=` mengenbasiert, `eq` Wert-für-Wert.
    private static readonly Dictionary<string, string> WertOps = new()
    {
        ["eq"] = "=", ["ne"] = "!=", ["lt"] = "<", ["le"] = "<=", ["gt"] = ">", ["ge"] = ">=",
    };

    private XpAusdruck Vergleich()
    {
        // At most one comparison is parsed, so in `a = b = c` the second `=` is left to the
        // caller, where it is not expected; Lies then raises Fehler on it.
        var links = this.Summe();
        if (this.Jetzt.Art == XpTokenArt.Symbol
            && this.Jetzt.Wert is "=" or "!=" or "<" or "<=" or ">" or ">=")
        {
            var op = this.Weiter().Wert;
            return new XpVergleich(links, op, this.Summe(), allgemein: true);
        }
        // Keyword operators are mapped onto their symbol spelling via WertOps and marked
        // allgemein: false, so `a lt b` stores `<` just like `a < b`, but as a value comparison.
        if (this.Jetzt.Art == XpTokenArt.Name && WertOps.TryGetValue(this.Jetzt.Wert, out var wertOp))
        {
            this._i++;
            return new XpVergleich(links, wertOp, this.Summe(), allgemein: false);
        }
        return links;
    }

    private XpAusdruck Summe()
    {
        var links = this.Produkt();
        // The chain is left-associative, so `1 - 2 - 3` becomes ((1 - 2) - 3); the operator is
        // stored as its single character.
        while (this.IstSymbol("+") || this.IstSymbol("-"))
        {
            var op = this.Weiter().Wert[0];
            links = new XpRechnung(links, op, this.Produkt());
        }
        return links;
    }

    private XpAusdruck Produkt()
    {
        var links = this.Vereinigung();
        while (true)
        {
            // `*` and `div` both build XpRechnung, with `div` stored as '/'.
            if (this.IstSymbol("*")) { this._i++; links = new XpRechnung(links, '*', this.Vereinigung()); continue; }
            if (this.IstName("div")) { this._i++; links = new XpRechnung(links, '/', this.Vereinigung()); continue; }
            break;
        }
        // idiv and mod are recognised only to reject them with a readable message, once no further
        // `*` or `div` follows.
        if (this.IstName("idiv") || this.IstName("mod")) throw this.Fehler(this.Jetzt.Wert + " wird nicht unterstützt");
        return links;
    }

    private XpAusdruck Vereinigung()
    {
        var links = this.Umwandlung();
        // `|` and `union` are interchangeable and chain from the left.
        while (this.IstSymbol("|") || this.IstName("union"))
        {
            this._i++;
            links = new XpVereinigung(links, this.Umwandlung());
        }
        return links;
    }

    private XpAusdruck Umwandlung()
    {
        var links = this.Unaer();
        // `cast as` needs both name tokens. The type must be a single `xs:` name token, which the
        // lexer yields because it reads `xs:decimal` as one name. The type is stored without the
        // prefix, e.g. `decimal`.
        if (this.IstName("cast") && this.Danach.Art == XpTokenArt.Name && this.Danach.Wert == "as")
        {
            this._i += 2;
            var typ = this.Weiter();
            if (typ.Art != XpTokenArt.Name || !typ.Wert.StartsWith("xs:", StringComparison.Ordinal))
                throw this.Fehler("Typ erwartet");
            var leer = false;
            if (this.IstSymbol("?")) { this._i++; leer = true; }           // darf die leere Folge sein
            return new XpUmwandlung(links, typ.Wert[3..], leer);
        }
        return links;
    }

    private XpAusdruck Unaer()
    {
        // Signs are counted rather than nested: only an odd number of minuses wraps the operand in
        // XpMinus. So `--x` and `+x` return the path itself, and `-+-x` has two minuses.
        var minusse = 0;
        while (this.IstSymbol("-") || this.IstSymbol("+"))
            if (this.Weiter().Wert == "-") minusse++;
        var ergebnis = this.Pfad();
        return minusse % 2 == 1 ? new XpMinus(ergebnis) : ergebnis;
    }

    // ---------------------------------------------------------------- Pfade

    private XpAusdruck Pfad()
    {
        if (this.IstSymbol("/"))
        {
            // `//` ist Abkürzung für `/descendant-or-self::node()/`.
            // Allein steht `/` für den Dokumentknoten.
            this._i++;
            // A lone `/` becomes the document node when the next token cannot begin a step, as in
            // `/ = $x`; otherwise the following steps are joined to the root.
            if (!this.KannSchrittBeginnen()) return new XpWurzel();
            return this.RelativerPfad(new XpWurzel(), absteigend: false);
        }
        if (this.IstSymbol("//"))
        {
            this._i++;
            // `//` must be followed by a step, and its join to the root is marked as descending.
            return this.RelativerPfad(new XpWurzel(), absteigend: true);
        }
        return this.RelativerPfad(links: null, absteigend: false);
    }

    /// <summary>
    /// Lists the tokens Schritt can consume, including literals, variables and `(`, which lead into
    /// Primaer.
    /// </summary>
    private bool KannSchrittBeginnen()
        => this.Jetzt.Art is XpTokenArt.Name or XpTokenArt.Text or XpTokenArt.Zahl or XpTokenArt.Variable
            || (this.Jetzt.Art == XpTokenArt.Symbol && this.Jetzt.Wert is "*" or "@" or "." or ".." or "(");

    private XpAusdruck RelativerPfad(XpAusdruck? links, bool absteigend)
    {
        // Steps chain from the left, and each XpPfad records whether its separator was `//`;
        // `/a//b` becomes XpPfad(XpPfad(XpWurzel, a, false), b, true).
        var erster = this.Schritt();
        XpAusdruck pfad = links is null ? erster : new XpPfad(links, erster, absteigend);
        while (this.IstSymbol("/") || this.IstSymbol("//"))
        {
            var tiefer = this.Weiter().Wert == "//";
            pfad = new XpPfad(pfad, this.Schritt(), tiefer);
        }
        return pfad;
    }

    /// <summary>
    /// Maps the axis names accepted before `::` onto XpAchse; Schritt rejects any other name before
    /// `::`.
    /// </summary>
    private static readonly Dictionary<string, XpAchse> Achsen = new()
    {
        ["child"] = XpAchse.Kind, ["attribute"] = XpAchse.Attribut, ["self"] = XpAchse.Selbst,
        ["parent"] = XpAchse.Eltern, ["ancestor"] = XpAchse.Vorfahr,
        ["ancestor-or-self"] = XpAchse.VorfahrOderSelbst, ["descendant"] = XpAchse.Nachfahr,
        ["descendant-or-self"] = XpAchse.NachfahrOderSelbst, ["preceding"] = XpAchse.Vorher,
        ["following"] = XpAchse.Nachher, ["preceding-sibling"] = XpAchse.GeschwisterVorher,
        ["following-sibling"] = XpAchse.GeschwisterNachher,
    };

    private XpAusdruck Schritt()
    {
        // `..` is shorthand for the parent axis with a node test, and it may still carry
        // predicates.
        if (this.IstSymbol(".."))
        {
            this._i++;
            return new XpSchritt(XpAchse.Eltern, XpTest.Knoten, this.Praedikate());
        }
        if (this.IstSymbol("@"))
        {
            this._i++;
            return new XpSchritt(XpAchse.Attribut, this.Knotentest(attribut: true), this.Praedikate());
        }
        // Achsenschritt: `name::test`.
        if (this.Jetzt.Art == XpTokenArt.Name && this.Danach.Art == XpTokenArt.Symbol && this.Danach.Wert == "::")
        {
            if (!Achsen.TryGetValue(this.Jetzt.Wert, out var achse))
                throw this.Fehler("Achse " + this.Jetzt.Wert + " unbekannt");
            this._i += 2;
            return new XpSchritt(achse, this.Knotentest(attribut: achse == XpAchse.Attribut), this.Praedikate());
        }
        // A name is a node test unless a `(` follows, which makes it a function call for Primaer.
        // `node(` remains a node test, so `a/count(b)` calls count while `a/node()` tests nodes.
        var istTest = this.Jetzt.Art == XpTokenArt.Name && (this.Danach.Art != XpTokenArt.Symbol
            || this.Danach.Wert != "(" || this.Jetzt.Wert == "node");
        if (this.IstSymbol("*") || (this.Jetzt.Art == XpTokenArt.Name && (istTest || this.Jetzt.Wert == "node")))
            return new XpSchritt(XpAchse.Kind, this.Knotentest(attribut: false), this.Praedikate());

        // Anything else is a primary expression; predicates after it make an XpFilter, while a
        // bare primary is returned without a wrapper.
        var primaer = this.Primaer();
        var praedikate = this.Praedikate();
        return praedikate.Count == 0 ? primaer : new XpFilter(primaer, praedikate);
    }

    private XpTest Knotentest(bool attribut)
    {
        if (this.IstSymbol("*")) { this._i++; return XpTest.Stern; }
        var namenstoken = this.Weiter();
        if (namenstoken.Art != XpTokenArt.Name) throw this.Fehler("Knotentest erwartet");
        // `node()` ist der einzige Kindknotentest, der eine leere Klammer verlangt.
        if (namenstoken.Wert == "node" && this.IstSymbol("("))
        {
            this._i++;
            this.Erwarte(")");
            return XpTest.Knoten;
        }
        // A name without a prefix is built with XNamespace.None. A prefix must be bound in `_ns`,
        // and `p:*` becomes a namespace-only test.
        var doppelpunkt = namenstoken.Wert.IndexOf(':');
        if (doppelpunkt < 0) return XpTest.Name(XNamespace.None, namenstoken.Wert);
        var praefix = namenstoken.Wert[..doppelpunkt];
        if (!this._ns.TryGetValue(praefix, out var raum))
            throw this.Fehler("Präfix „" + praefix + "“ unbekannt");
        return namenstoken.Wert[(doppelpunkt + 1)..] switch
        {
            "*" => XpTest.Namensraum(raum),
            var lokal => XpTest.Name(raum, lokal),
        };
    }

    private List<XpAusdruck> Praedikate()
    {
        var praedikate = new List<XpAusdruck>();
        // Each bracket holds a full Ausdruck, so commas are allowed inside. Several brackets give
        // several entries in written order, e.g. `a[1][2]` yields two predicates.
        while (this.IstSymbol("["))
        {
            this._i++;
            praedikate.Add(this.Ausdruck());
            this.Erwarte("]");
        }
        return praedikate;
    }
}
