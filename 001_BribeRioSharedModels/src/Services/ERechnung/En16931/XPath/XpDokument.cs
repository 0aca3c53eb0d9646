/*
 * Holds the state an expression is evaluated with. XpDokument numbers the document node, each
 * element and its attributes in document order, so node sets can be deduplicated and sorted.
 * XpVariablen chains variable bindings, and XpKontext bundles the context item, position, size,
 * document and bindings. XpAusdruck is the base of parsed expression nodes, each of which yields a
 * list of items from Werte. The literal, sequence and variable forms shown here return a fixed
 * value, concatenate their parts or read a binding.
 */
using System.Xml.Linq;
using System.Xml.Schema;

namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

/// <summary>
/// Das zu prüfende XML mit Dokumentordnung je Knoten (Dokument, Elemente und Attribute).
/// </summary>
internal sealed class XpDokument
{
    /// <summary>
    /// Filled once in the constructor, so later edits to the XDocument are not reflected.
    /// </summary>
    private readonly Dictionary<XObject, int> _ordnung = [];

    public XDocument Dokument { get; }

    /// <summary>Die Elemente in Dokumentordnung.</summary>
    public List<XElement> Elemente { get; } = [];

    public XpDokument(XDocument dokument)
    {
        Dokument = dokument;
        var nr = 0;
        _ordnung[dokument] = nr++;
        // A document without a root keeps only number 0 and an empty Elemente list.
        if (dokument.Root is null) return;
        // Pre-order numbering with each element's attributes right after it: <a x="1"><b/></a>
        // gives a 1, @x 2, b 3.
        foreach (var element in dokument.Root.DescendantsAndSelf())
        {
            _ordnung[element] = nr++;
            Elemente.Add(element);
            foreach (var attribut in element.Attributes())
                _ordnung[attribut] = nr++;
        }
    }

    /// <summary>
    /// Nodes never numbered here, such as text nodes, get int.MaxValue and sort after every
    /// numbered node.
    /// </summary>
    public int Ordnung(XObject knoten) => _ordnung.TryGetValue(knoten, out var nr) ? nr : int.MaxValue;

    /// <summary>Doppelte entfernt und in Dokumentordnung sortiert (Pfadform).</summary>
    public IReadOnlyList<object> Sortiert(IEnumerable<object> knoten)
    {
        // Duplicates are found by reference, and the first occurrence is kept.
        var gesehen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var liste = new List<object>();
        foreach (var k in knoten)
            if (gesehen.Add(k)) liste.Add(k);
        // Sorting casts each item to XObject, so with two or more items all must be XObjects.
        // List.Sort is not stable, so unnumbered nodes have no defined order among themselves.
        if (liste.Count > 1)
            liste.Sort((a, b) => Ordnung((XObject)a).CompareTo(Ordnung((XObject)b)));
        return liste;
    }
}

/// <summary>Variablenbindung (<c>$x</c>), verkettet mit den vorherigen Bindungen.</summary>
internal sealed class XpVariablen
{
    public string Name { get; }
    public IReadOnlyList<object> Wert { get; }
    public XpVariablen? Vorher { get; }

    public XpVariablen(string name, IReadOnlyList<object> wert, XpVariablen? vorher)
    {
        Name = name;
        Wert = wert;
        Vorher = vorher;
    }

    public IReadOnlyList<object> Suche(string name)
    {
        // Walks from the newest binding back, so an inner binding hides an outer one with the same
        // name.
        for (var v = this; v is not null; v = v.Vorher)
            if (v.Name == name) return v.Wert;
        throw new XpFehler("XPST0008", "Variable $" + name + " unbekannt");
    }
}

/// <summary>Auswertungskontext eines Ausdrucks (unveränderlich).</summary>
internal readonly struct XpKontext
{
    /// <summary>Kontextknoten oder -wert.</summary>
    public readonly object Element;
    /// <summary>
    /// Fuer passes 1 for both position and size.
    /// </summary>
    public readonly int Position;
    public readonly int Groesse;
    public readonly XpDokument Dokument;
    public readonly XpVariablen? Variablen;
    public readonly bool Muster;

    public XpKontext(object element, int position, int groesse, XpDokument dokument,
        XpVariablen? variablen, bool muster)
    {
        Element = element;
        Position = position;
        Groesse = groesse;
        Dokument = dokument;
        Variablen = variablen;
        Muster = muster;
    }

    public XpKontext Mit(object element, int position, int groesse) =>
        new(element, position, groesse, Dokument, Variablen, Muster);

    /// <summary>
    /// Returns a new context with the binding in front and leaves the receiver unchanged, so only
    /// contexts derived from the result see the binding.
    /// </summary>
    public XpKontext MitVariable(string name, IReadOnlyList<object> wert) =>
        new(Element, Position, Groesse, Dokument, new XpVariablen(name, wert, Variablen), Muster);
}

/// <summary>Syntaxbaum eines Ausdrucks (<see cref="XpParser"/>).</summary>
internal abstract class XpAusdruck
{
    /// <summary>Wert des Ausdrucks im Kontext <paramref name="k"/>.</summary>
    public abstract IReadOnlyList<object> Werte(in XpKontext k);

    /// <summary>Ist ein Zahlenergebnis möglich?</summary>
    public virtual bool VielleichtZahl => false;

}

/// <summary>Fester Wert.</summary>
internal sealed class XpLiteral : XpAusdruck
{
    private readonly IReadOnlyList<object> _wert;
    private readonly bool _zahl;
    /// <summary>
    /// The value is wrapped once here, and the same list is returned on every evaluation.
    /// </summary>
    public XpLiteral(object wert) { _wert = Xp.Eins(wert); _zahl = Xp.IstZahl(wert); }
    public override IReadOnlyList<object> Werte(in XpKontext k) => _wert;
    public override bool VielleichtZahl => _zahl;
}

/// <summary>Folge von Ausdrücken; die Werte werden aneinandergehängt.</summary>
internal sealed class XpFolge : XpAusdruck
{
    private readonly List<XpAusdruck> _teile;
    public XpFolge(List<XpAusdruck> teile) => _teile = teile;

    public override IReadOnlyList<object> Werte(in XpKontext k)
    {
        // No parts give Xp.Leer, and a single part's result is returned as is. Otherwise results
        // are appended in part order.
        if (_teile.Count == 0) return Xp.Leer;
        if (_teile.Count == 1) return _teile[0].Werte(k);
        var ergebnis = new List<object>();
        foreach (var t in _teile) ergebnis.AddRange(t.Werte(k));
        return ergebnis;
    }

    public override bool VielleichtZahl => _teile.Any(t => t.VielleichtZahl);
}

/// <summary>Variablenreferenz <c>$name</c>.</summary>
internal sealed class XpVariable : XpAusdruck
{
    private readonly string _name;
    public XpVariable(string name) => _name = name;

    public override IReadOnlyList<object> Werte(in XpKontext k)
    {
        // Having no bindings at all and an unknown name both end in the same XPST0008 XpFehler.
        var wert = k.Variablen?.Suche(_name);
        return wert ?? throw new XpFehler("XPST0008", "Variable $" + _name + " unbekannt");
    }

    // Der Wert einer Variablen kann numerisch sein.
    public override bool VielleichtZahl => true;
}
