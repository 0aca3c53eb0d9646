/*
 * Token kinds the XPath lexer distinguishes: end marker, names, literals, variables, punctuation
 * and comparison and arithmetic operators.
 */
namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath;

internal enum XpTokenArt
{
    Ende, Name, Zahl, Zeichenkette, Variable,
    Klammer, Komma, Schraegstrich, DoppelSchraegstrich, EckigeKlammerAuf, EckigeKlammerZu,
    Punkt, DoppelPunkt, Klammeraffe, Stern, Gleich, Ungleich, Kleiner, KleinerGleich, Groesser, GroesserGleich, Plus, Minus,
}
