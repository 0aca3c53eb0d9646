namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal enum XpTokenArt
{
    Ende, Name, Zahl, Zeichenkette, Variable,
    Klammer, Komma, Schraegstrich, DoppelSchraegstrich, EckigeKlammerAuf, EckigeKlammerZu,
    Punkt, DoppelPunkt, Klammeraffe, Stern, Gleich, Ungleich, Kleiner, KleinerGleich, Groesser, GroesserGleich, Plus, Minus,
}

/// <summary>
/// Each token keeps its kind, its text and its position in the expression.
/// </summary>
internal readonly record struct XpToken(XpTokenArt Art, string Wert, int Stelle);
