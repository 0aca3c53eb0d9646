/*
 * Evaluates the location-step part of XPath over an XDocument tree: the context item, the document
 * root, node tests and axis steps. XpSchritt.Werte walks the nodes of its axis through Knoten and
 * keeps those that XpTest.Passt accepts. It then hands them to XpFilter.Anwenden for the
 * predicates and re-sorts reverse-axis results into document order through the XpDokument in the
 * context. Nachfahren is a separate descendant walk that XpPfad uses for `//name` when no
 * predicate can be positional. The preceding and following axes read the element list and ordering
 * of the XpDokument instead of walking the tree.
 */
using System.Linq;
using System.Xml.Linq;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath
{
    /// <summary>
    /// `.` returns the context element as the result; with no context element the evaluation fails
    /// with XPDY0002 instead of yielding an empty sequence.
    /// </summary>
    internal sealed class XpKontextItem : XpAusdruck
    {
        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            if (k.Element == null)
            {
                throw new XpFehler("XPDY0002", "kein Kontext");
            }
            return Xp.Eins(k.Element);
        }
    }

    /// <summary>
    /// `/` always returns the document node of the context's XpDokument, whatever the context item
    /// is, so an absolute path also works inside a predicate.
    /// </summary>
    internal sealed class XpWurzel : XpAusdruck
    {
        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            return Xp.Eins(k.Dokument.Dokument);
        }
    }

    // Ein Knotentest mit bereits aufgelöstem Namensraum.
    internal sealed class XpTest
    {
        private readonly System.Xml.Linq.XNamespace _ns;   // `null`: `*`
        private readonly string _lokal;                    // `null`: `prefix:*`
        private readonly bool _jederKnoten;                // `node()`

        /// <summary>
        /// Private, so the only instances are the combinations built by Name, Namensraum, Stern and
        /// Knoten.
        /// </summary>
        private XpTest(System.Xml.Linq.XNamespace ns, string lokal, bool jederKnoten)
        {
            _ns = ns;
            _lokal = lokal;
            _jederKnoten = jederKnoten;
        }

        // `prefix:lokal`, Namensraum schon aufgelöst.
        public static XpTest Name(System.Xml.Linq.XNamespace ns, string lokal)
        {
            return new XpTest(ns, lokal, false);
        }

        // `prefix:*`
        public static XpTest Namensraum(System.Xml.Linq.XNamespace ns)
        {
            return new XpTest(ns, null, false);
        }

        /// <summary>
        /// Stern leaves namespace and local name null, so Passt accepts any element or attribute
        /// name. Knoten accepts every node, including the document node itself.
        /// </summary>
        public static readonly XpTest Stern = new XpTest(null, null, false);
        public static readonly XpTest Knoten = new XpTest(null, null, true);

        // Der vollständige Name, wenn der Test genau einen Namen meint; sonst `null`.
        public System.Xml.Linq.XName Genau
        {
            get
            {
                // Only a Name test has both parts; Stern, Knoten and Namensraum give null, and
                // callers then walk without a name filter.
                if (_ns != null && _lokal != null)
                {
                    return _ns + _lokal;
                }
                return null;
            }
        }

        /// <summary>
        /// attributAchse decides which node kind can be named: on the attribute axis only
        /// XAttribute, on every other axis only XElement. So `*` on the child axis never matches an
        /// attribute, and an XDocument fails every test except Knoten.
        /// </summary>
        public bool Passt(System.Xml.Linq.XObject k, bool attributAchse)
        {
            if (_jederKnoten)
            {
                return true;
            }
            System.Xml.Linq.XName name = attributAchse ? (k as System.Xml.Linq.XAttribute)?.Name : (k as System.Xml.Linq.XElement)?.Name;
            if (name == null)
            {
                return false;
            }
            if (_ns == null)
            {
                return true;                                  // `*`
            }
            // The namespace must match exactly, and a null local part (prefix:*) then accepts any
            // local name. Example: Name(ns, "ID") matches ns+"ID" but not an ID element without a
            // namespace.
            return name.Namespace == _ns && (_lokal == null || name.LocalName == _lokal);
        }
    }

    // Ein Schritt: `achse::test[Prädikat]…`.
    internal sealed class XpSchritt : XpAusdruck
    {
        public XpAchse Achse { get; }
        public XpTest Test { get; }
        public System.Collections.Generic.List<XpAusdruck> Praedikate { get; }

        public XpSchritt(XpAchse achse, XpTest test, System.Collections.Generic.List<XpAusdruck> praedikate)
        {
            Achse = achse;
            Test = test;
            Praedikate = praedikate;
        }

        // Kein Prädikat kann eine Zahl und damit eine Position liefern.
        public bool OhnePosition => Praedikate.All(p => !p.VielleichtZahl);

        // Rückwärtsachsen: das Ergebnis wird wieder in Dokumentordnung sortiert.
        private bool Rueckwaerts
        {
            // Knoten yields these axes nearest-first, so a predicate such as [1] picks the closest
            // node; Werte sorts the survivors back afterwards. Example: with siblings x1, x2
            // before the context, preceding-sibling::x[1] sees x2, x1 and keeps x2.
            get
            {
                switch (Achse)
                {
                    case XpAchse.Eltern:
                    case XpAchse.Vorfahr:
                    case XpAchse.VorfahrOderSelbst:
                    case XpAchse.Vorher:
                    case XpAchse.GeschwisterVorher:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public override System.Collections.Generic.IReadOnlyList<object> Werte(in XpKontext k)
        {
            // The context item must be a node (element, attribute or document); an atomic context
            // raises XPTY0020.
            if (!(k.Element is System.Xml.Linq.XObject ko))
            {
                throw new XpFehler("XPTY0020", "Pfadschritt ohne Kontextknoten");
            }
            System.Collections.Generic.List<object> folge = new System.Collections.Generic.List<object>();
            // The test runs before the predicates, so predicate positions count only the
            // name-matched nodes, not every node on the axis.
            foreach (System.Xml.Linq.XObject kn in Knoten(ko, Achse, k.Dokument))
            {
                if (Test.Passt(kn, Achse == XpAchse.Attribut))
                {
                    folge.Add(kn);
                }
            }
            System.Collections.Generic.IReadOnlyList<object> gefiltert = XpFilter.Anwenden(folge, Praedikate, in k);
            // Zero or one node needs no sorting.
            if (Rueckwaerts && gefiltert.Count > 1)
            {
                gefiltert = k.Dokument.Sortiert(gefiltert);
            }
            return gefiltert;
        }

        // Die Nachfahren eines Knotens in Dokumentfolge, die `Test` und die Prädikate
        // erfüllen; bei einem Dokument samt Wurzelelement. Für ein Attribut keine.
        public void Nachfahren(
            System.Xml.Linq.XObject knoten,
            System.Collections.Generic.List<object> ziel,
            in XpKontext k)
        {
            System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> quelle;
            if (knoten is System.Xml.Linq.XDocument dok)
            {
                if (dok.Root == null)
                {
                    return;                             // ein XDocument ohne Wurzel ist leer
                }
                // A fixed name lets LINQ to XML filter by XName during the walk. Passt still runs
                // below and is what decides for wildcard tests.
                System.Xml.Linq.XName genau = Test.Genau;
                // From the document the root element is included, since `//x` from the document
                // node also matches the root.
                quelle = genau != null ? dok.Root.DescendantsAndSelf(genau) : dok.Root.DescendantsAndSelf();
            }
            else if (knoten is System.Xml.Linq.XElement el)
            {
                System.Xml.Linq.XName genau = Test.Genau;
                // From an element only true descendants are visited: `e//x` means children of
                // descendant-or-self, which never includes e itself.
                quelle = genau != null ? el.Descendants(genau) : el.Descendants();
            }
            else
            {
                return;
            }
            foreach (System.Xml.Linq.XElement e in quelle)
            {
                // Each match is evaluated as position 1 of 1. XpPfad checks OhnePosition before
                // calling this, so no predicate here is read as a position.
                if (Test.Passt(e, false) && (Praedikate.Count == 0 || XpFilter.Behalten(e, 1, 1, Praedikate, in k)))
                {
                    ziel.Add(e);
                }
            }
        }

        // Die Knoten der Achse in der Reihenfolge der Achse, rückwärts also zur Nähe hin.
        internal static System.Collections.Generic.IEnumerable<System.Xml.Linq.XObject> Knoten(System.Xml.Linq.XObject k, XpAchse achse, XpDokument dok)
        {
            // Lazy iterator. Each case yields nothing for node kinds its axis does not apply to,
            // and the child and descendant cases produce only elements.
            switch (achse)
            {
                case XpAchse.Kind:
                    // The child axis of a document yields only its root element, if one exists.
                    if (k is System.Xml.Linq.XDocument dok1) { if (dok1.Root != null) yield return dok1.Root; }
                    else if (k is System.Xml.Linq.XElement el) foreach (System.Xml.Linq.XElement kd in el.Elements()) yield return kd;
                    break;
                case XpAchse.Attribut:
                    // LINQ to XML represents xmlns declarations as XAttribute; they are skipped so
                    // attribute tests never see them.
                    if (k is System.Xml.Linq.XElement el2) foreach (System.Xml.Linq.XAttribute a in el2.Attributes()) { if (!a.IsNamespaceDeclaration) yield return a; }
                    break;
                case XpAchse.Selbst:
                    yield return k;
                    break;
                case XpAchse.Eltern:
                    System.Xml.Linq.XObject eltern = Eltern(k);
                    if (eltern != null) yield return eltern;
                    break;
                case XpAchse.Vorfahr:
                case XpAchse.VorfahrOderSelbst:
                    if (achse == XpAchse.VorfahrOderSelbst) yield return k;
                    // Walks up through Eltern until null, so for an element inside a document the
                    // last node yielded is the XDocument.
                    for (System.Xml.Linq.XObject v = Eltern(k); v != null; v = Eltern(v)) yield return v;
                    break;
                case XpAchse.Nachfahr:
                case XpAchse.NachfahrOderSelbst:
                    if (achse == XpAchse.NachfahrOderSelbst) yield return k;
                    // From a document the descendants begin with the root element itself; for
                    // NachfahrOderSelbst the document was already yielded just above.
                    if (k is System.Xml.Linq.XDocument dok2 && dok2.Root != null) { foreach (System.Xml.Linq.XElement e in dok2.Root.DescendantsAndSelf()) yield return e; }
                    else if (k is System.Xml.Linq.XElement el3) foreach (System.Xml.Linq.XElement e in el3.Descendants()) yield return e;
                    break;
                case XpAchse.Vorher:
                    {
                        // Rückwärts, ohne die eigenen Vorfahren.
                        System.Xml.Linq.XElement bezug = k is System.Xml.Linq.XAttribute a1 ? a1.Parent : k as System.Xml.Linq.XElement;
                        // An attribute counts from its owner element. The owner fails the strict <
                        // test below, so it is excluded as well.
                        if (bezug != null)
                        {
                            // Ancestors lie before the reference in document order, so they must
                            // be removed explicitly.
                            System.Collections.Generic.HashSet<System.Xml.Linq.XElement> vorfahren = new System.Collections.Generic.HashSet<System.Xml.Linq.XElement>(bezug.Ancestors());
                            int grenze = dok.Ordnung(bezug);
                            // Scanning dok.Elemente from the end yields the nearest preceding
                            // element first, the order this reverse axis needs.
                            for (int i = dok.Elemente.Count - 1; i >= 0; i--)
                            {
                                System.Xml.Linq.XElement e = dok.Elemente[i];
                                if (dok.Ordnung(e) < grenze && !vorfahren.Contains(e))
                                {
                                    yield return e;
                                }
                            }
                        }
                        break;
                    }
                case XpAchse.Nachher:
                    {
                        // Vorwärts, an den eigenen Nachfahren vorbei (die sind `descendant`).
                        System.Xml.Linq.XElement bezug = k is System.Xml.Linq.XAttribute a2 ? a2.Parent : k as System.Xml.Linq.XElement;
                        if (bezug != null)
                        {
                            int grenze = dok.Ordnung(bezug);
                            // Descendants come after the reference in document order but belong to
                            // the descendant axis, so this set removes them together with bezug
                            // itself.
                            System.Collections.Generic.HashSet<System.Xml.Linq.XElement> nachfahren = new System.Collections.Generic.HashSet<System.Xml.Linq.XElement>(bezug.DescendantsAndSelf());
                            // A forward scan, so results come out in document order with no
                            // sorting needed.
                            foreach (System.Xml.Linq.XElement e in dok.Elemente)
                            {
                                if (dok.Ordnung(e) > grenze && !nachfahren.Contains(e))
                                {
                                    yield return e;
                                }
                            }
                        }
                        break;
                    }
                case XpAchse.GeschwisterVorher:
                    // ElementsBeforeSelf is in document order; Reverse puts the nearest sibling
                    // first.
                    if (k is System.Xml.Linq.XElement el4) foreach (System.Xml.Linq.XElement e in el4.ElementsBeforeSelf().Reverse()) yield return e;
                    break;
                case XpAchse.GeschwisterNachher:
                    if (k is System.Xml.Linq.XElement el5) foreach (System.Xml.Linq.XElement e in el5.ElementsAfterSelf()) yield return e;
                    break;
            }
        }

        // Der Elternknoten; beim Wurzelelement das Dokument.
        private static System.Xml.Linq.XObject Eltern(System.Xml.Linq.XObject k)
        {
            // An attribute's parent is its element. An element without a parent element gets its
            // XDocument, which is null for a detached tree, and that null ends ancestor walks.
            if (k is System.Xml.Linq.XAttribute attribut)
            {
                return attribut.Parent;
            }
            if (k is System.Xml.Linq.XElement element)
            {
                return (System.Xml.Linq.XObject)element.Parent ?? element.Document;
            }
            return null;
        }
    }
}
