/*
 * Evaluates calls to the fixed set of XPath functions used by EN 16931 rules. The constructor
 * rejects any name outside the Bekannt set, so Werte only ever dispatches on a known name. Werte
 * evaluates argument expressions lazily through A against the current XpKontext. Some functions
 * fall back to the context element through ArgOderKontext when they get no argument. Every result
 * comes back as a list of objects. Patterns for matches are translated to .NET syntax by Regex and
 * cached in a static dictionary shared by all instances under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

/// <summary>
/// Die in EN-16931-Regeln vorkommenden Funktionen.
/// </summary>
internal sealed class XpAufruf : XpAusdruck
{
    private readonly string _name;
    private readonly List<XpAusdruck> _argumente;

    /// <summary>
    /// Unknown names fail when the expression is built, not when it is evaluated; the number of
    /// arguments is not checked here.
    /// </summary>
    public XpAufruf(string name, List<XpAusdruck> argumente)
    {
        _name = name;
        _argumente = argumente;
        if (!Bekannt.Contains(name))
            throw new XpFehler("XPST0017", $"Funktion {name} wird nicht unterstützt");
    }

    /// <summary>
    /// True for functions whose result may be numeric, including data and the numeric xs: casts;
    /// string and boolean functions report false.
    /// </summary>
    public override bool VielleichtZahl => _name is "count" or "round" or "floor" or "sum" or "abs" or "min" or "max" or "ceiling" or "number" or "position" or "last" or "data" or "string-length" or "xs:decimal" or "xs:integer" or "xs:double";

    private static readonly HashSet<string> Bekannt = new(StringComparer.Ordinal)
    { "not", "exists", "empty", "count", "sum", "round", "abs", "floor", "ceiling",
      "normalize-space", "upper-case", "lower-case", "string-length",
      "substring-after", "substring-before", "substring", "contains", "starts-with",
      "ends-with", "concat", "name", "local-name", "number", "string", "boolean",
      "true", "false", "distinct-values", "matches", "position", "last", "data",
      "xs:decimal", "xs:double", "xs:string", "xs:boolean", "xs:integer", "xs:date",
      "min", "max", "translate", "string-join" };

    /// <summary>
    /// Re-evaluates the argument expression on every call, so a function that calls A twice with
    /// the same index evaluates that argument twice.
    /// </summary>
    private IReadOnlyList<object> A(int i, in XpKontext k) => _argumente[i].Werte(k);

    /// <summary>
    /// With no arguments, the context element becomes a one-item sequence; with neither an argument
    /// nor an element, it throws XPDY0002.
    /// </summary>
    private IReadOnlyList<object> ArgOderKontext(in XpKontext k) =>
        _argumente.Count > 0 ? A(0, k) : k.Element is { } e ? Xp.Eins(e) : throw new XpFehler("XPDY0002", $"kein Kontext für {_name}");

    public override IReadOnlyList<object> Werte(in XpKontext k)
    {
        switch (_name)
        {
            case "not": return XpLogik.Wahrheit(!Xp.Wahr(A(0, k)));
            case "boolean": return XpLogik.Wahrheit(Xp.Wahr(A(0, k)));
            // exists and empty only count items, without converting them to a truth value.
            case "exists": return XpLogik.Wahrheit(A(0, k).Count > 0);
            case "empty": return XpLogik.Wahrheit(A(0, k).Count == 0);
            case "true": return XpLogik.Wahrheit(true);
            case "false": return XpLogik.Wahrheit(false);

            // count, position and last always yield a long.
            case "count":
                return Xp.Eins((long)A(0, k).Count);
            case "position":
                return Xp.Eins((long)k.Position);
            case "last":
                return Xp.Eins((long)k.Groesse);
            case "data":
                return A(0, k).Select(Xp.Atom).ToList();
            // The 0L seed is only returned for an empty input, since the first item replaces it
            // rather than being added. Untyped items become doubles, and non-numbers throw
            // FORG0006; for example, untyped "1.5" and "2" sum to 3.5.
            case "sum":
                {
                    object hS = 0L;
                    var erster = true;
                    foreach (var wert in A(0, k))
                    {
                        var ewert = Xp.Atom(wert);
                        if (ewert is XpUntyped undS) ewert = Xp.ZuDouble(undS.Text);
                        if (!Xp.IstZahl(ewert)) throw new XpFehler("FORG0006", "sum über etwas, das keine Zahl ist");
                        hS = erster ? ewert : Xp.Rechne('+', hS, ewert);
                        erster = false;
                    }
                    return Xp.Eins(hS);
                }
            case "min":
            case "max":
                {
                    // The best value is replaced only when a new item compares strictly lower
                    // (min) or higher (max), so on ties the earlier item stays; an empty input
                    // yields an empty sequence.
                    object? bestH = null;
                    foreach (var wert in A(0, k))
                    {
                        var ewert = Xp.Atom(wert);
                        if (ewert is XpUntyped undH) ewert = Xp.ZuDouble(undH.Text);
                        if (bestH is not null && !Xp.Wert(_name == "min" ? "<" : ">", ewert, bestH))
                            continue;
                        bestH = ewert;
                    }
                    return bestH is null ? Xp.Leer : Xp.Eins(bestH);
                }
            case "abs":
            case "ceiling":
            case "round":
            case "floor":
                {
                    var zahl = Xp.Zahl(A(0, k), _name);
                    // An empty argument yields an empty sequence rather than an error.
                    if (zahl is null) return Xp.Leer;
                    // Doubles use Math.Floor and Math.Ceiling, and decimals use the Floor helper,
                    // with ceiling computed as -Floor(-d): ceiling(2.3) = -floor(-2.3) = -(-3) =
                    // 3. Other numeric kinds pass through unchanged.
                    object Wert(object n) => _name switch
                    {
                        "round" => Xp.Runde(n),
                        "abs" => Xp.Betrag(n),
                        "floor" => n switch { double a => Math.Floor(a), XpDezimal d => Floor(d), _ => n },
                        _ => n switch { double a => Math.Ceiling(a), XpDezimal d => -Floor(-d), _ => n },
                    };
                    return Xp.Eins(Wert(zahl));
                }
            case "normalize-space":
                return Xp.Eins(Xp.Normal(Xp.Text(ArgOderKontext(k), _name)));
            case "upper-case": return Xp.Eins(Xp.Text(A(0, k), _name).ToUpperInvariant());
            case "lower-case": return Xp.Eins(Xp.Text(A(0, k), _name).ToLowerInvariant());
            // Counts characters through Zeichen, so a surrogate pair counts once.
            case "string-length": return Xp.Eins((long)Zeichen(Xp.Text(ArgOderKontext(k), _name)));

            case "string":
                {
                    var kandidaten = ArgOderKontext(k);
                    return Xp.Eins(kandidaten.Count == 0 ? "" : Xp.AlsText(Xp.EinAtom(kandidaten, _name)));
                }

            case "substring-after":
                {
                    // If b is absent the result is ""; an empty b is found at 0 and returns all of
                    // a. For "ab-cd" and "-": i=2, result "cd".
                    var a = Xp.Text(A(0, k), _name); var b = Xp.Text(A(1, k), _name);
                    var i = a.IndexOf(b, StringComparison.Ordinal);
                    return Xp.Eins(i < 0 ? "" : a[(i + b.Length)..]);
                }
            case "substring-before":
                {
                    var a = Xp.Text(A(0, k), _name); var b = Xp.Text(A(1, k), _name);
                    var i = a.IndexOf(b, StringComparison.Ordinal);
                    return Xp.Eins(i < 0 ? "" : a[..i]);
                }
            case "substring":
                return Xp.Eins(Teilstring(k));
            case "contains":
                return XpLogik.Wahrheit(Xp.Text(A(0, k), _name).Contains(Xp.Text(A(1, k), _name), StringComparison.Ordinal));
            case "starts-with":
                return XpLogik.Wahrheit(Xp.Text(A(0, k), _name).StartsWith(Xp.Text(A(1, k), _name), StringComparison.Ordinal));
            case "ends-with":
                return XpLogik.Wahrheit(Xp.Text(A(0, k), _name).EndsWith(Xp.Text(A(1, k), _name), StringComparison.Ordinal));
            // Only the first occurrence of a character in the from-string matters. Characters
            // whose position has no partner in the to-string are dropped:
            // translate("abc","abc","AB") gives "AB".
            case "translate":
                {
                    var wort = Xp.Text(A(0, k), _name);
                    var vonFolge = Xp.Text(A(1, k), _name);
                    var nachFolge = Xp.Text(A(2, k), _name);
                    var ergebnis = new StringBuilder(wort.Length);
                    foreach (var zeichen in wort)
                    {
                        var p = vonFolge.IndexOf(zeichen);
                        if (p < 0) ergebnis.Append(zeichen);
                        else if (p < nachFolge.Length) ergebnis.Append(nachFolge[p]);
                    }
                    return Xp.Eins(ergebnis.ToString());
                }
            case "concat":
                var sb = new StringBuilder();
                for (var i = 0; i < _argumente.Count; i++)
                {
                    // Arguments that yield no atom add nothing, so empty sequences act as "".
                    var a = Xp.EinAtom(A(i, k), _name);
                    if (a is not null) sb.Append(Xp.AlsText(a));
                }
                return Xp.Eins(sb.ToString());
            case "string-join":
                // The separator defaults to "" when only one argument is given.
                return Xp.Eins(string.Join(_argumente.Count > 1 ? Xp.Text(A(1, k), _name) : "", A(0, k).Select(w => Xp.AlsText(Xp.Atom(w)))));

            case "name":
            case "local-name":
                {
                    // An empty input gives ""; more than one item, or an item that is not an
                    // XObject, throws XPTY0004. local-name of a node that is neither an element
                    // nor an attribute is "".
                    var kand = ArgOderKontext(k);
                    if (kand.Count == 0) return Xp.Eins("");
                    if (kand.Count != 1 || kand[0] is not XObject knoten) throw new XpFehler("XPTY0004", $"{_name} braucht einen Knoten");
                    return Xp.Eins(_name == "name" ? QName(knoten) : knoten is XElement el ? el.Name.LocalName : knoten is XAttribute at ? at.Name.LocalName : "");
                }

            case "number":
                {
                    // Untyped values and strings are parsed with TryDouble, and unparsable text
                    // becomes NaN. Booleans give 1 or 0, an empty input gives NaN, and the result
                    // is always a double.
                    var a = Xp.EinAtom(ArgOderKontext(k), _name);
                    double w;
                    if (a is null) w = double.NaN;
                    else if (a is XpUntyped @na) w = Xp.TryDouble(@na.Text, out var d1) ? d1 : double.NaN;
                    else if (a is string @nb) w = Xp.TryDouble(@nb, out var d2) ? d2 : double.NaN;
                    else if (a is bool @nc) w = @nc ? 1 : 0;
                    else w = Xp.IstZahl(a) ? Xp.AlsDouble(a) : double.NaN;
                    return Xp.Eins(w);
                }
            case "distinct-values":
                {
                    var liste = new List<object>();
                    // Untyped items are compared by their text. The first occurrence is kept and
                    // order is preserved; each new item is checked against all kept ones.
                    foreach (var knopfAusrdruck in A(0, k))
                    {
                        var w = Xp.Atom(knopfAusrdruck);
                        if (w is XpUntyped @nd) w = @nd.Text;
                        if (!liste.Any(e => Gleich(e, w))) liste.Add(w);
                    }
                    return liste;
                }
            case "matches":
                {
                    var zeichenkette = Xp.Text(A(0, k), _name);
                    var muster = Xp.Text(A(1, k), _name);
                    // Flags are optional and default to none.
                    var flags = _argumente.Count > 2 ? Xp.Text(A(2, k), _name) : "";
                    return XpLogik.Wahrheit(Regex(muster, flags).IsMatch(zeichenkette));
                }

            default:
                // xs: casts convert a single atom to the type named after the prefix; an empty
                // argument yields an empty sequence.
                if (_name.StartsWith("xs:", StringComparison.Ordinal))
                {
                    var a = Xp.EinAtom(A(0, k), _name);
                    return a is null ? Xp.Leer : Xp.Eins(XpUmwandlung.Wandle(a, _name[3..]));
                }
                throw new XpFehler("XPST0017", $"Funktion {_name} wird nicht unterstützt");
        }
    }

    /// <summary>
    /// Takes d.Runde() and steps one down whenever that lies above d: if 2.5 rounds to 3, then 3
    /// &gt; 2.5 gives 2.
    /// </summary>
    private static XpDezimal Floor(XpDezimal d)
    {
        var f = d.Runde();
        return f.CompareTo(d) > 0 ? f - XpDezimal.Aus(1L) : f;
    }
    /// <summary>
    /// Numbers compare by value across numeric types; any other values must share a runtime type to
    /// count as equal.
    /// </summary>
    private static bool Gleich(object a, object b) => Xp.IstZahl(a) && Xp.IstZahl(b) ? Xp.Wert("=", a, b) : a.GetType() == b.GetType() && Xp.Wert("=", a, b);
    /// <summary>
    /// Subtracts each low surrogate from the UTF-16 length, so a string of one letter and one emoji
    /// (Length 3) counts 2.
    /// </summary>
    private static int Zeichen(string t)
    {
        var n = t.Length;
        foreach (var z in t) if (char.IsLowSurrogate(z)) n--;
        return n;
    }

    /// <summary>
    /// Rounds start and length as floor(x+0.5) and keeps the 1-based positions p with von &lt;= p
    /// &lt; bis. substring("12345", 1.5, 2.6): von=2, bis=2+3=5, result "234". A NaN start fails
    /// every comparison and yields "", and a missing length is +infinity, giving the rest of the
    /// string.
    /// </summary>
    private string Teilstring(in XpKontext k)
    {
        var a = Xp.Text(A(0, k), _name);
        var start = Xp.AlsDouble(Xp.Zahl(A(1, k), _name) ?? double.NaN);
        var laenge = _argumente.Count > 2 ? Xp.AlsDouble(Xp.Zahl(A(2, k), _name) ?? double.NaN) : double.PositiveInfinity;
        var von = Math.Floor(start + 0.5);
        var bis = von + Math.Floor(laenge + 0.5);
        var sb = new StringBuilder();
        for (var i = 0; i < a.Length; i++)
        {
            var p = i + 1;
            if (p >= von && p < bis) sb.Append(a[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Elements use their own in-scope prefix, and unqualified attributes give the bare local name.
    /// Namespaced attributes look the prefix up on their parent; with no prefix found, only the
    /// local name is returned.
    /// </summary>
    private static string QName(XObject knoten) => knoten switch
    {
        XElement e => e.GetPrefixOfNamespace(e.Name.Namespace) is { Length: > 0 } p ? p + ":" + e.Name.LocalName : e.Name.LocalName,
        XAttribute a when a.Name.Namespace == XNamespace.None => a.Name.LocalName,
        XAttribute a => a.Parent?.GetPrefixOfNamespace(a.Name.Namespace) is { Length: > 0 } p2 ?
            p2 + ":" + a.Name.LocalName : a.Name.LocalName,
        _ => ""
    };

    /// <summary>
    /// Cache keyed by flags and pattern, shared across all instances and threads; every access
    /// locks the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, Regex> Muster = new();
    private static Regex Regex(string muster, string flags)
    {
        var key = flags + "\u0001" + muster;
        // Lookup and store are separately locked, so two threads may both build the same pattern,
        // and the later store wins.
        lock (Muster) if (Muster.TryGetValue(key, out var vorher)) return vorher;
        var sb = new StringBuilder();
        var inKlasse = false;
        // Escape pairs are copied together, so an escaped bracket or $ does not toggle class
        // tracking; \s and \S are narrowed to space, tab, CR and LF.
        for (var i = 0; i < muster.Length; i++)
        {
            var z = muster[i];
            if (z == '\\' && i + 1 < muster.Length)
            {
                var nach = muster[++i];
                // XPath-Regex: \s und \S umfassen nur Leerzeichen, Tab, CR und LF
                if (nach == 's') sb.Append(inKlasse ? " \\t\\n\\r" : "[ \\t\\n\\r]");
                else if (nach == 'S') sb.Append(inKlasse ? "\\S" : "[^ \\t\\n\\r]");
                else sb.Append('\\').Append(nach);
                continue;
            }
            if (z == '[') inKlasse = true;
            if (z == ']') inKlasse = false;
            // Outside a class, $ becomes \z, so it matches only at the very end and not before a
            // trailing newline.
            if (z == '$' && !inKlasse) sb.Append(@"\z");
            else sb.Append(z);
        }
        // Only the letters i, m, s and x are recognised; any other flag letter is ignored.
        var opt = RegexOptions.CultureInvariant;
        if (flags.Contains('i')) opt |= RegexOptions.IgnoreCase;
        if (flags.Contains('m')) opt |= RegexOptions.Multiline;
        if (flags.Contains('s')) opt |= RegexOptions.Singleline;
        if (flags.Contains('x')) opt |= RegexOptions.IgnorePatternWhitespace;
        var ergebnis = new Regex(sb.ToString(), opt);
        lock (Muster) Muster[key] = ergebnis;
        return ergebnis;
    }
}
