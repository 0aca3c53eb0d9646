/*
 * Evaluates `links/rechts` and `links//rechts`. The left side supplies the context nodes, and the
 * right side runs once per node with that node's position and the total count. `//` either takes a
 * shortcut through XpSchritt.Nachfahren for a child step without positional predicates, or expands
 * each left node to itself and its descendants before the right side runs. Node results are sorted
 * into document order through XpDokument.Sortiert when several context nodes may have contributed,
 * and results mixing nodes with atomic values are rejected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath
{
    // `links/rechts` und `links//rechts`.
    internal sealed class XpPfad : XpAusdruck
    {
        private readonly XpAusdruck _links, _rechts;
        private readonly bool _absteigend;

        public XpPfad(XpAusdruck links, XpAusdruck rechts, bool absteigend)
        {
            _links = links;
            _rechts = rechts;
            _absteigend = absteigend;
        }

        public override bool VielleichtZahl => _rechts.VielleichtZahl;

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            System.Collections.Generic.IReadOnlyList<object> linke = _links.Werte(in k);
            // An empty left side ends here, so the right side is never evaluated.
            if (linke.Count == 0)
            {
                return Xp.Leer;
            }
            foreach (object o in linke)
            {
                if (!(o is System.Xml.Linq.XObject))
                {
                    throw new XpFehler("XPTY0019", "links vom / steht kein Knoten");
                }
            }

            System.Collections.Generic.List<object> folge = new System.Collections.Generic.List<object>();

            // `.//x` direkt über die Nachfahren, solange kein Prädikat eine Position braucht.
            if (_absteigend && _rechts is XpSchritt schritt
                && schritt.Achse == XpAchse.Kind
                && schritt.OhnePosition)
            {
                foreach (System.Xml.Linq.XObject ko in linke)
                {
                    schritt.Nachfahren(ko, folge, in k);
                }
                // With a single left node, Nachfahren already produces document order. Lists from
                // several left nodes are concatenated and must be sorted.
                return linke.Count == 1 ? folge : k.Dokument.Sortiert(folge);
            }

            System.Collections.Generic.IReadOnlyList<object> startKnoten = linke;
            if (_absteigend)
            {
                System.Collections.Generic.List<object> erweitert = new System.Collections.Generic.List<object>();
                foreach (System.Xml.Linq.XObject ko in linke)
                {
                    // descendant-or-self includes the left node itself, so `a//b` reaches b
                    // children of a as well as deeper ones.
                    erweitert.AddRange(XpSchritt.Knoten(ko, XpAchse.NachfahrOderSelbst, k.Dokument));
                }
                startKnoten = linke.Count == 1 ? erweitert : k.Dokument.Sortiert(erweitert);
            }

            bool wird = false, nurWerte = false;
            for (int i = 0; i < startKnoten.Count; i++)
            {
                XpAusdruck rechts = _rechts;
                // Each start node becomes the context, with a 1-based position and the count of
                // all start nodes.
                XpKontext pfad = k.Mit(startKnoten[i], i + 1, startKnoten.Count);
                foreach (object o in rechts.Werte(in pfad))
                {
                    if (o is System.Xml.Linq.XObject)
                    {
                        wird = true;
                    }
                    else
                    {
                        nurWerte = true;
                    }
                    folge.Add(o);
                }
            }
            // A path result must consist only of nodes or only of atomic values.
            if (wird && nurWerte)
            {
                throw new XpFehler("XPTY0018", "Pfad liefert Knoten und Werte gemischt");
            }

            // A single non-descending start keeps the right side's own order. Atomic results are
            // returned as produced, grouped by start node in start order.
            if (wird && (startKnoten.Count > 1 || _absteigend))
            {
                return k.Dokument.Sortiert(folge);
            }
            return folge;
        }
    }
}
