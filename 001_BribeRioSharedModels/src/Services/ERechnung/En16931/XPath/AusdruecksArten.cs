/*
 * Implements the operator nodes of the expression tree: union, and/or, value and general
 * comparisons, arithmetic, unary minus, casts and some/every quantifiers. Each node evaluates its
 * operands through their own Werte with the same context and combines the results, mostly through
 * helpers on Xp. An empty operand of a value comparison, arithmetic or minus yields an empty
 * result, while a cast raises XPTY0004 unless it allows empty input. VielleichtZahl is overridden
 * where a node may return a number, so a predicate built from it can be treated as positional.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath
{
    // `links | rechts`: die Vereinigung zweier Knotenfolgen in Dokumentordnung.
    internal sealed class XpVereinigung : XpAusdruck
    {
        private readonly XpAusdruck _links, _rechts;
        public XpVereinigung(XpAusdruck links, XpAusdruck rechts) { _links = links; _rechts = rechts; }

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            System.Collections.Generic.List<object> alles = _links.Werte(in k).Concat(_rechts.Werte(in k)).ToList();
            foreach (object o in alles)
            {
                if (!(o is System.Xml.Linq.XObject))
                {
                    throw new XpFehler("XPTY0004", "| verbindet nur Knoten");
                }
            }
            // Concatenation alone would put every left node before every right one; Sortiert puts
            // the union into document order. For example, (b | a) with a before b in the document
            // yields a, b.
            return k.Dokument.Sortiert(alles);
        }
    }

    // `and` und `or`.
    internal sealed class XpLogik : XpAusdruck
    {
        private readonly XpAusdruck _links, _rechts;
        private readonly bool _und;
        /// <summary>
        /// Cached one-item results. Every true or false answer returns one of these two shared list
        /// instances, so callers must not modify what Werte returns.
        /// </summary>
        private static readonly System.Collections.Generic.IReadOnlyList<object> Ja = Xp.Eins(true);
        private static readonly System.Collections.Generic.IReadOnlyList<object> Nein = Xp.Eins(false);

        public XpLogik(XpAusdruck links, XpAusdruck rechts, bool und)
        {
            _links = links;
            _rechts = rechts;
            _und = und;
        }

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            bool links = Xp.Wahr(_links.Werte(in k));
            // Short-circuit: the right side is evaluated only when the left does not decide the
            // result, so an error on the right is not raised when `and` has a false left side.
            if (_und && !links)
            {
                return Wahrheit(false);
            }
            if (!_und && links)
            {
                return Wahrheit(true);
            }
            return Wahrheit(Xp.Wahr(_rechts.Werte(in k)));
        }

        public static System.Collections.Generic.IReadOnlyList<object> Wahrheit(bool b)
        {
            return b ? Ja : Nein;
        }
    }

    internal sealed class XpVergleich : XpAusdruck
    {
        private readonly XpAusdruck _links, _rechts;
        private readonly string _op;
        private readonly bool _allgemein;

        public XpVergleich(XpAusdruck links, string op, XpAusdruck rechts, bool allgemein)
        {
            _links = links;
            _op = op;
            _rechts = rechts;
            _allgemein = allgemein;
        }

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            System.Collections.Generic.IReadOnlyList<object> links = _links.Werte(in k);
            System.Collections.Generic.IReadOnlyList<object> rechts = _rechts.Werte(in k);
            // Value comparison: each side is reduced by Xp.EinAtom, and a null result from an
            // empty side gives Xp.Leer rather than false.
            if (!_allgemein)
            {
                object l = Xp.EinAtom(links, _op);
                object r = Xp.EinAtom(rechts, _op);
                if (l == null || r == null)
                {
                    return Xp.Leer;                              // leere Menge
                }
                return XpLogik.Wahrheit(Xp.Wert(_op, l, r));
            }
            // Allgemeiner Vergleich: wahr, sobald ein Paar der beiden Folgen passt.
            if (links.Count == 0 || rechts.Count == 0)
            {
                return XpLogik.Wahrheit(false);
            }
            // The right side is atomized once in advance. For n left and m right items that costs
            // n + m atomizations and at most n × m comparisons, stopping at the first match.
            System.Collections.Generic.List<object> auswahl = rechts.Select(Xp.Atom).ToList();
            foreach (object lo in links)
            {
                object l = Xp.Atom(lo);
                foreach (object r in auswahl)
                {
                    if (Xp.Allgemein(_op, l, r))
                    {
                        return XpLogik.Wahrheit(true);
                    }
                }
            }
            return XpLogik.Wahrheit(false);
        }
    }

    internal sealed class XpRechnung : XpAusdruck
    {
        private readonly XpAusdruck _links, _rechts;
        private readonly char _op;

        public XpRechnung(XpAusdruck links, char op, XpAusdruck rechts)
        {
            _links = links;
            _op = op;
            _rechts = rechts;
        }

        /// <summary>
        /// Always true, so an arithmetic predicate such as `[$i + 1]` counts as possibly
        /// positional.
        /// </summary>
        public override bool VielleichtZahl => true;

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            // An empty operand gives an empty result; the operator character goes unchanged to
            // Xp.Rechne.
            object? l = Xp.EinAtom(_links.Werte(in k), "Rechnung");
            object? r = Xp.EinAtom(_rechts.Werte(in k), "Rechnung");
            if (l == null || r == null)
            {
                return Xp.Leer;
            }
            return Xp.Eins(Xp.Rechne(_op, l, r));
        }
    }

    // Das einstellige Minus.
    internal sealed class XpMinus : XpAusdruck
    {
        private readonly XpAusdruck _wert;
        public XpMinus(XpAusdruck wert) { _wert = wert; }
        public override bool VielleichtZahl => true;

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            object? w = Xp.EinAtom(_wert.Werte(in k), "Minus");
            if (w == null)
            {
                return Xp.Leer;
            }
            return Xp.Eins(Xp.Negiere(w));
        }
    }

    // `… cast as xs:typ` bzw. `xs:typ(…)`.
    internal sealed class XpUmwandlung : XpAusdruck
    {
        private readonly XpAusdruck _wert;
        private readonly string _typ;
        private readonly bool _leerErlaubt;

        public XpUmwandlung(XpAusdruck wert, string typ, bool leerErlaubt)
        {
            _wert = wert;
            _typ = typ;
            _leerErlaubt = leerErlaubt;
        }

        /// <summary>
        /// Only the numeric target types can produce a position inside a predicate.
        /// </summary>
        public override bool VielleichtZahl => _typ == "decimal" || _typ == "double" || _typ == "integer";

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            object? a = Xp.EinAtom(_wert.Werte(in k), "xs:" + _typ);
            if (a == null)
            {
                if (!_leerErlaubt)
                {
                    throw new XpFehler("XPTY0004", "leere Folge für cast as xs:" + _typ);
                }
                return Xp.Leer;
            }
            return Xp.Eins(Wandle(a, _typ));
        }

        public static object Wandle(object a, string typ)
        {
            // Untyped values and strings are parsed from their text; other atoms are converted by
            // value.
            string? text = a is XpUntyped u ? u.Text : a as string;
            switch (typ)
            {
                case "string":
                    return Xp.AlsText(a);
                case "boolean":
                    if (text != null)
                    {
                        return Xp.ZuBool(text);
                    }
                    // For non-text input to boolean, numbers are true when non-zero and double NaN
                    // is false. Any other atom type raises XPTY0004.
                    return a is bool b1 ? b1 : a is long l ? l != 0 :
                        a is XpDezimal d ? !d.IstNull :
                        a is double d2 ? d2 != 0 && !double.IsNaN(d2) :
                        throw new XpFehler("XPTY0004", "nicht in xs:boolean umwandelbar");
                case "decimal":
                    return Xp.ZuDezimal(a);
                case "double":
                    // Booleans become 1 or 0; other values go through Xp.AlsDouble.
                    return text != null ? (object)Xp.ZuDouble(text) : (a is bool zb ? zb ? 1d : 0d : Xp.AlsDouble(a));
                case "integer":
                    // Text must parse as an XpDezimal with no places left after Kurz(), otherwise
                    // FORG0001 is raised. Non-text values go through Xp.ZuDezimal and may still
                    // carry places.
                    XpDezimal zahl = text != null
                        ? (XpDezimal.TryParse(text, out XpDezimal z) && z.Kurz().Stellen == 0
                            ? z
                            : throw new XpFehler("FORG0001", "„" + text + "“ ist keine ganze Zahl"))
                        : Xp.ZuDezimal(a);
                    // Nachkommastellen abschneiden.
                    System.Numerics.BigInteger ganz = zahl.Ganz;
                    // Divides Ganz by 10 once per place, and BigInteger division truncates toward
                    // zero. Example: Ganz 1234 with Stellen 2 becomes 123 and then 12; Ganz -1234
                    // becomes -12.
                    for (int i = 0; i < zahl.Stellen; i++)
                    {
                        ganz = ganz / 10;
                    }
                    // The explicit BigInteger-to-long conversion throws OverflowException when the
                    // value does not fit.
                    return (long)ganz;
                case "date":
                    return text != null ? (object)Xp.ZuDatum(text) : (a is XpDatum d0 ? d0 : throw new XpFehler("XPTY0004", "nicht in xs:date umwandelbar"));
                default:
                    // Any other target type, for example xs:time, raises XPST0051.
                    throw new XpFehler("XPST0051", "Typ xs:" + typ + " wird nicht unterstützt");
            }
        }
    }

    // `some`/`every $x in … satisfies …`.
    internal sealed class XpQuantor : XpAusdruck
    {
        private readonly bool _jeder;
        private readonly System.Collections.Generic.List<(string Name, XpAusdruck Werte)> _bindungen;
        private readonly XpAusdruck _bedingung;

        public XpQuantor(bool jeder, System.Collections.Generic.List<(string, XpAusdruck)> bindungen, XpAusdruck bedingung)
        {
            _jeder = jeder;
            _bindungen = bindungen;
            _bedingung = bedingung;
        }

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            return XpLogik.Wahrheit(Pruefe(in k, 0));
        }

        /// <summary>
        /// Recurses over the bindings. Level stufe binds each item of its sequence in turn and
        /// evaluates the deeper levels under that binding, so later binding sequences can use
        /// earlier variables.
        /// </summary>
        private bool Pruefe(in XpKontext k, int stufe)
        {
            if (stufe == _bindungen.Count)
            {
                return Xp.Wahr(_bedingung.Werte(in k));
            }
            (string name, XpAusdruck werte) = _bindungen[stufe];
            foreach (object o in werte.Werte(in k))
            {
                XpKontext binden = k.MitVariable(name, Xp.Eins(o));
                bool gut = Pruefe(in binden, stufe + 1);
                if (_jeder && !gut)
                {
                    return false;
                }
                if (!_jeder && gut)
                {
                    return true;
                }
            }
            // The loop ended without a deciding item, which includes an empty sequence: every is
            // then true and some false. For example, `every $x in () satisfies …` yields true.
            return _jeder;
        }
    }
}
