/*
 * Evaluates XPath expressions over System.Xml.Linq trees, handling atomization, conversion between
 * XPath value types, arithmetic, comparison, rounding and output as text. Sequences are
 * IReadOnlyList<object> whose items are XObject nodes or atoms: XpUntyped for node text, string,
 * bool, long for integers, XpDezimal, double and XpDatum. A node is first atomized into XpUntyped,
 * and the operators then cast that untyped text according to the other operand: to double beside a
 * number, otherwise to bool, date or string. Errors are raised as XpFehler carrying an XPath error
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal static class Xp
{
    /// <summary>
    /// Shared empty sequence; callers can return it without allocating a new list.
    /// </summary>
    public static readonly IReadOnlyList<object> Leer = Array.Empty<object>();
    public static IReadOnlyList<object> Eins(object wert) => new[] { wert };

    // ---------------- Whitespace
    public static string Rand(string text) => text.Trim(' ', '\t', '\r', '\n');

    /// <summary>normalize-space: führende und schließende Leerzeichen weg,
    /// jede Folge von Leerzeichen zu einem.</summary>
    public static string Normal(string text)
    {
        // Walks the text once: whitespace only marks a gap, and the single space is written just
        // before the next non-space character, so a run of blanks collapses and trailing blanks
        // are dropped.
        var sb = new StringBuilder(text.Length);
        bool luecke = false;
        foreach (char c in text)
        {
            if (c is ' ' or '\t' or '\r' or '\n')
            {
                // The gap is set only once output exists, so leading whitespace never produces a
                // space; "  a  b " yields "a b".
                luecke = sb.Length > 0;
                continue;
            }
            if (luecke)
                sb.Append(' ');
            luecke = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    // ---------------- Atomisierung
    public static string Textwert(XObject k) => k switch
    {
        XElement e => e.Value,
        XAttribute a => a.Value,
        XDocument d => d.Root?.Value ?? "",
        XText t => t.Value,
        _ => "",
    };

    /// <summary>
    /// A node becomes untyped text, so later casts can choose the target type from the other
    /// operand; atoms pass through unchanged.
    /// </summary>
    public static object Atom(object wert) =>
        wert is XObject xo ? new XpUntyped(Textwert(xo)) : wert;

    public static bool IstZahl(object wert) =>
        wert is long or XpDezimal or double;

    /// <summary>Genau ein Wert der Folge — mehr als einer ist ein Fehler.</summary>
    public static object? EinAtom(IReadOnlyList<object> folge, string wo)
    {
        // An empty sequence gives null, which Text turns into "" and Zahl passes on as null.
        if (folge.Count == 0) return null;
        if (folge.Count > 1)
            throw new XpFehler("XPTY0004", $"mehr als ein Wert für {wo}");
        return Atom(folge[0]);
    }

    public static string Text(IReadOnlyList<object> folge, string wo) =>
        EinAtom(folge, wo) switch
        {
            string s => s,
            XpUntyped u => u.Text,
            null => "",
            _ => throw new XpFehler("XPTY0004", $"kein Text für {wo}"),
        };

    /// <summary>
    /// Untyped node text is read as xs:double here, while typed numbers keep their own type.
    /// </summary>
    public static object Zahl(IReadOnlyList<object> folge, string wo) =>
        EinAtom(folge, wo) switch
        {
            XpUntyped u => ZuDouble(u.Text),
            long l => l,
            XpDezimal d => d,
            double d => d,
            null => null!,
            _ => throw new XpFehler("XPTY0004", $"keine Zahl für {wo}"),
        };

    // ---------------- Umwandlung von einem Text
    /// <summary>Eine xs:double-Zeichenkette. XPath kennt andere Wörter für
    /// Unendlich und NaN als double.Parse; alles andere muss dem Muster von
    /// xs:double folgen.</summary>
    public static bool TryDouble(string text, out double wert)
    {
        // The XPath names INF, +INF, -INF and NaN are tested before the pattern check, because the
        // pattern admits only digits, sign, point and exponent.
        var s = Rand(text);
        switch (s)
        {
            case "INF" or "+INF":
                wert = double.PositiveInfinity;
                return true;
            case "-INF":
                wert = double.NegativeInfinity;
                return true;
            case "NaN":
                wert = double.NaN;
                return true;
        }
        wert = 0;
        // The pattern filters out text that double.TryParse would still accept, such as thousands
        // separators, and it also rejects an empty string.
        if (s.Length > 0 && XsdDouble.IsMatch(s))
            return double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out wert);
        return false;
    }

    private static readonly Regex XsdDouble = new(
        @"^[+-]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([Ee][+-]?[0-9]+)?$",
        RegexOptions.CultureInvariant);

    public static double ZuDouble(string text)
    {
        if (!TryDouble(text, out double d))
            throw new XpFehler("FORG0001", $"„{text}“ ist keine Zahl");
        return d;
    }

    /// <summary>
    /// Only the four lexical forms of xs:boolean are accepted, after the outer whitespace is
    /// trimmed; any other text raises FORG0001.
    /// </summary>
    public static bool ZuBool(string text) => Rand(text) switch
    {
        "true" or "1" => true,
        "false" or "0" => false,
        _ => throw new XpFehler("FORG0001", $"„{text}“ ist kein Wahrheitswert"),
    };

    /// <summary>xs:date, notfalls mit Zeitzone am Ende. Vier oder mehr Stellen
    /// für das Jahr; nur die Jahre 1 bis 9999 gelten.</summary>
    private static readonly Regex XsdDatum = new(
        @"^(-?[0-9]{4,})-([0-9]{2})-([0-9]{2})(Z|[+-][0-9]{2}:[0-9]{2})?$",
        RegexOptions.CultureInvariant);

    public static XpDatum ZuDatum(string text)
    {
        var s = Rand(text);
        var m = XsdDatum.Match(s);
        // The year group can hold a sign and more than four digits, but only years 1 to 9999 pass.
        // A year too long for int makes TryParse fail, and that also ends in the error.
        if (m.Success
            && int.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out int jahr)
            && jahr is >= 1 and <= 9999)
        {
            int monat = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int tag = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // The month is range-checked first, because DaysInMonth needs a month from 1 to 12;
            // this check also rejects a day past the month's end.
            if (monat is >= 1 and <= 12 && tag >= 1 && tag <= DateTime.DaysInMonth(jahr, monat))
            {
                int? offset = null;
                var z = m.Groups[4].Value;
                if (z == "Z")
                    offset = 0;
                else if (z.Length == 6)
                {
                    int h = int.Parse(z.Substring(1, 2), CultureInfo.InvariantCulture);
                    int min = int.Parse(z.Substring(4, 2), CultureInfo.InvariantCulture);
                    // The zone turns into minutes east of UTC: "+05:30" gives 330 and "-01:00"
                    // gives -60, while "Z" gives 0 and no zone leaves null.
                    offset = (z[0] == '-' ? -1 : 1) * (h * 60 + min);
                }
                return new XpDatum(new DateTime(jahr, monat, tag, 0, 0, 0, DateTimeKind.Unspecified), offset);
            }
        }
        throw new XpFehler("FORG0001", $"„{text}“ ist kein Datum");
    }

    public static XpDezimal ZuDezimal(object wert)
    {
        switch (wert)
        {
            case XpUntyped u:
                if (XpDezimal.TryParse(u.Text, out var e))
                    return e;
                throw new XpFehler("FORG0001", $"„{u.Text}“ ist keine Dezimalzahl");
            case string s:
                if (XpDezimal.TryParse(s, out var w))
                    return w;
                throw new XpFehler("FORG0001", $"„{s}“ ist keine Dezimalzahl");
            case long l:
                return XpDezimal.Aus(l);
            case XpDezimal d:
                return d;
            case double d:
                return XpDezimal.AusDouble(d);
            case bool b:
                // A boolean converts as 1 or 0.
                return XpDezimal.Aus(b ? 1 : 0);
            default:
                throw new XpFehler("XPTY0004", "nicht in xs:decimal umwandelbar");
        }
    }

    /// <summary>
    /// Widens long and XpDezimal to double; every other value raises XPTY0004.
    /// </summary>
    public static double AlsDouble(object wert) => wert switch
    {
        long l => l,
        XpDezimal d => d.AlsDouble(),
        double d => d,
        _ => throw new XpFehler("XPTY0004", "keine Zahl"),
    };

    /// <summary>
    /// Narrower than ZuDezimal: only long and XpDezimal are accepted, because callers reach it once
    /// double operands have been handled.
    /// </summary>
    private static XpDezimal AlsDezimal(object wert) => wert switch
    {
        long l => XpDezimal.Aus(l),
        XpDezimal d => d,
        _ => throw new XpFehler("XPTY0004", "keine Zahl"),
    };

    /// <summary>Wahrheitswert einer Folge. Eine Folge mehrerer Werte, deren
    /// erster aber ein Knoten ist, gilt wahr — eine andere Folge ist ein Fehler.</summary>
    public static bool Wahr(IReadOnlyList<object> folge) => folge.Count switch
    {
        0 => false,
        _ when folge[0] is XObject => true,
        > 1 => throw new XpFehler("FORG0006", "Wahrheitswert einer Folge mehrerer Werte"),
        _ => folge[0] switch
        {
            bool b => b,
            string s => s.Length > 0,
            XpUntyped u => u.Text.Length > 0,
            long l => l != 0,
            XpDezimal d => !d.IstNull,
            double d => d != 0 && !double.IsNaN(d),
            _ => throw new XpFehler("FORG0006", "kein Wahrheitswert"),
        },
    };

    // ---------------- Arithmetik
    public static object Rechne(char op, object a, object b)
    {
        // Untyped operands are always cast to double, so an untyped value in arithmetic forces
        // double math.
        if (a is XpUntyped u)
            a = ZuDouble(u.Text);
        if (b is XpUntyped v)
            b = ZuDouble(v.Text);
        if (!IstZahl(a) || !IstZahl(b))
            throw new XpFehler("XPTY0004", "Rechnen mit einem Wert, der keine Zahl ist");

        // Any double operand makes the whole operation double, following numeric type promotion.
        if (a is double || b is double)
        {
            double da = AlsDouble(a), db = AlsDouble(b);
            return op switch
            {
                '+' => da + db,
                '-' => da - db,
                '*' => da * db,
                _ => da / db,
            };
        }

        // Two longs add, subtract and multiply in checked mode; division is left out so that 7 / 2
        // yields the decimal 3.5 instead of integer division.
        if (a is long la && b is long lb && op != '/')
        {
            try
            {
                return op switch
                {
                    '+' => checked(la + lb),
                    '-' => checked(la - lb),
                    _ => checked(la * lb),
                };
            }
            catch (OverflowException)
            { /* weiter unten in Dezimalzahlen */ }
        }

        // ganze Zahlen, die beim Rechnen überlaufen würden, und jede Division
        // rechnen als Dezimalzahlen weiter
        var x = AlsDezimal(a);
        var y = AlsDezimal(b);
        // Overflowed long results are recomputed exactly as decimals. Division by a zero decimal
        // raises FOAR0001 inside Teile.
        return op switch
        {
            '+' => x + y,
            '-' => x - y,
            '*' => x * y,
            _ => XpDezimal.Teile(x, y),
        };
    }

    public static object Negiere(object a) => a switch
    {
        XpUntyped u => -ZuDouble(u.Text),
        long l => -l,
        XpDezimal d => -d,
        double d => -d,
        _ => throw new XpFehler("XPTY0004", "Minus vor einem Wert, der keine Zahl ist"),
    };

    // ---------------- Vergleich (allgemein, mit Wertausgleich)
    /// <summary>Allgemeiner Vergleich: Atomisiert, gleicht nicht typisierte Werte dem
    /// anderen an, vergleicht paarweise.</summary>
    public static bool Allgemein(string op, object a, object b)
    {
        // Two untyped values are compared as strings, with no numeric cast.
        if (a is XpUntyped x && b is XpUntyped y)
            return Wert(op, x.Text, y.Text);     // zwei unbestimmte: als Text
        if (a is XpUntyped u) a = UntypedNach(u, b);
        if (b is XpUntyped v) b = UntypedNach(v, a);
        return Wert(op, a, b);
    }

    private static object UntypedNach(XpUntyped u, object anderer)
    {
        // The untyped side takes the type of the other operand; beside a string or any other kind
        // of value it stays text.
        return anderer switch
        {
            long or XpDezimal or double => (object)ZuDouble(u.Text),   // neben einer Zahl immer als double
            bool => ZuBool(u.Text),
            XpDatum => ZuDatum(u.Text),
            _ => u.Text,
        };
    }

    public static bool Wert(string op, object a, object b)
    {
        if (a is XpUntyped x) a = x.Text;
        if (b is XpUntyped y) b = y.Text;

        int ord;
        // Mixed numeric types compare in the widest type present: double first, then long with
        // long, otherwise exact decimals.
        if (IstZahl(a) && IstZahl(b))
        {
            if (a is double || b is double)
            {
                double da = AlsDouble(a), db = AlsDouble(b);
                // Any comparison with NaN is false except "!=", which is true.
                if (double.IsNaN(da) || double.IsNaN(db))
                    return op == "!=";
                ord = da.CompareTo(db);
            }
            else if (a is long la && b is long lb)
                ord = la.CompareTo(lb);
            else
                ord = AlsDezimal(a).CompareTo(AlsDezimal(b));
        }
        else if (a is string sa && b is string sb)
        {
            // Ordinal comparison orders by UTF-16 code units, independent of culture.
            ord = string.CompareOrdinal(sa, sb);
        }
        else if (a is bool ba && b is bool bb)
        {
            // false sorts before true.
            ord = ba.CompareTo(bb);
        }
        else if (a is XpDatum da && b is XpDatum db)
        {
            ord = da.Zeitpunkt.CompareTo(db.Zeitpunkt);
        }
        else
        {
            // Values of different kinds, such as a number and a string, cannot be compared and
            // raise XPTY0004.
            throw new XpFehler("XPTY0004", "Werte verschiedener Art sind nicht vergleichbar");
        }

        return op switch
        {
            "=" => ord == 0,
            "!=" => ord != 0,
            "<" => ord < 0,
            "<=" => ord <= 0,
            ">" => ord > 0,
            ">=" => ord >= 0,
            _ => throw new XpFehler("XPST0003", $"unbekannter Vergleich {op}"),
        };
    }

    // ---------------- Zahlenfunktionen
    /// <summary>round: zur nächsten ganzen Zahl, bei der Hälfte aufwärts.</summary>
    public static object Runde(object zahl) => zahl switch
    {
        long l => l,
        XpDezimal d => d.Runde(),
        double d => RundeDouble(d),
        _ => throw new XpFehler("XPTY0004", "keine Zahl"),
    };

    /// <summary>
    /// Zero, NaN and the infinities come back unchanged, which keeps the sign of -0.
    /// </summary>
    private static double RundeDouble(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d) || d == 0)
            return d;
        // round(-0.5) ist -0, round(0.49999999999999994) ist 0
        if (d >= -0.5 && d < 0)
            return -0.0;
        // Adding 0.5 to this largest double below one half rounds up to 1.0, so Floor would give 1
        // instead of 0.
        if (d == 0.49999999999999994)
            return 0.0;
        // Floor of d + 0.5 rounds halves toward positive infinity: 2.5 gives 3 and -2.5 gives -2.
        return Math.Floor(d + 0.5);
    }

    public static object Betrag(object zahl) => zahl switch
    {
        long l => Math.Abs(l),
        XpDezimal d => d.Abs(),
        double d => Math.Abs(d),
        _ => throw new XpFehler("XPTY0004", "keine Zahl"),
    };

    // ---------------- Text
    public static string AlsText(object wert) => wert switch
    {
        XpUntyped u => u.Text,
        string s => s,
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        XpDezimal d => d.ToString(),
        double d => DoubleText(d),
        XpDatum d => d.Tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        XObject xo => Textwert(xo),
        _ => wert.ToString() ?? "",
    };

    private static string DoubleText(double d)
    {
        if (double.IsNaN(d))
            return "NaN";
        if (double.IsPositiveInfinity(d))
            return "INF";
        if (double.IsNegativeInfinity(d))
            return "-INF";
        if (d == 0)
            return "0";
        double m = Math.Abs(d);
        // Magnitudes from 1e-6 up to, but not including, 1e6 are written in plain decimal form and
        // the rest in exponent form, for example 1234567.0 becomes "1.234567E6". Negative zero has
        // already come out as "0".
        return m is >= 1e-6 and < 1e6
            ? d.ToString("0.################", CultureInfo.InvariantCulture)
            : d.ToString("0.0###############E0", CultureInfo.InvariantCulture);
    }
}
