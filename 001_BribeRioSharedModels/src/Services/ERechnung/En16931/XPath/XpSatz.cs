/*
 * Evaluates `for` expressions and `if` conditionals. XpFuer walks its bindings depth-first,
 * binding each item of a sequence as a one-item variable before evaluating the next binding, and
 * concatenates the results. XpWenn evaluates only the branch chosen by Xp.Wahr on the condition.
 */
namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal sealed class XpFuer : XpAusdruck
{
    private readonly List<(string Name, XpAusdruck Wert)> _bindungen;
    private readonly XpAusdruck _ergebnis;

    public XpFuer(List<(string Name, XpAusdruck Wert)> bindungen, XpAusdruck ergebnis)
    { this._bindungen = bindungen; this._ergebnis = ergebnis; }

    public override bool VielleichtZahl => true;

    public override IReadOnlyList<object> Werte(in XpKontext k)
    {
        var ziel = new List<object>();
        Sammle(in k, 0, ziel);
        return ziel;
    }

    /// <summary>
    /// For bindings $a in (1, 2) and $b in (10, 20), results come in the order 1/10, 1/20, 2/10,
    /// 2/20; a later binding sees the earlier variables, and an empty sequence contributes nothing.
    /// </summary>
    private void Sammle(in XpKontext k, int stufe, List<object> ziel)
    {
        if (stufe == this._bindungen.Count)
        {
            ziel.AddRange(this._ergebnis.Werte(in k));
            return;
        }
        var (name, folge) = this._bindungen[stufe];
        foreach (var x in folge.Werte(in k))
        {
            var unter = k.MitVariable(name, Xp.Eins(x));
            Sammle(in unter, stufe + 1, ziel);
        }
    }
}

internal sealed class XpWenn : XpAusdruck
{
    private readonly XpAusdruck _bedingung;
    private readonly XpAusdruck _dann;
    private readonly XpAusdruck _sonst;

    public XpWenn(XpAusdruck bedingung, XpAusdruck dann, XpAusdruck sonst)
    { this._bedingung = bedingung; this._dann = dann; this._sonst = sonst; }

    public override IReadOnlyList<object> Werte(in XpKontext k)
        => Xp.Wahr(this._bedingung.Werte(in k))
            ? this._dann.Werte(in k) : this._sonst.Werte(in k);
}
