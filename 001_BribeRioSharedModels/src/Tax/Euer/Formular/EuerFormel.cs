/*
 * Evaluates a formula string by recursive descent over regex tokens: Summe handles + and -,
 * Produkt handles *, and Atom handles unary minus, parentheses, numbers, min, max, round_currency
 * and names looked up through the wert delegate. The token index is never reset, so each instance
 * supports one Auswerten call.
 */
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

internal sealed class EuerFormel
{
    private readonly string[] tokens; private readonly Func<string, decimal?> wert; private int i;
    public bool HatWert { get; private set; }
    public EuerFormel(string formel, Func<string, decimal?> wert)
    { tokens = Regex.Matches(formel, @"[A-Za-z_][A-Za-z_0-9]*|\d+(?:\.\d+)?|[+*(),-]").Select(m => m.Value).ToArray(); this.wert = wert; }
    /// <summary>
    /// Leftover tokens mean the formula was not fully consumed; the result is rounded to two places
    /// away from zero, e.g. 2.345 becomes 2.35.
    /// </summary>
    public decimal Auswerten() { decimal v = Summe(); if (i != tokens.Length) throw new InvalidDataException("Ungültige Katalogformel."); return decimal.Round(v, 2, MidpointRounding.AwayFromZero); }
    private decimal Summe()
    {
        decimal v = Produkt();
        while (i < tokens.Length && tokens[i] is "+" or "-")
        {
            string o = tokens[i++]; decimal r = Produkt(); v = o == "+" ? v + r : v - r;
        }
        return v;
    }
    private decimal Produkt()
    {
        decimal v = Atom();
        while (i < tokens.Length && tokens[i] == "*") { i++; v *= Atom(); }
        return v;
    }
    private decimal Atom()
    {
        if (i >= tokens.Length) throw new InvalidDataException("Unvollständige Katalogformel.");
        string t = tokens[i++];
        // Unary minus applies to a single Atom only, so -2*3 parses as (-2)*3 = -6.
        if (t == "-") return -Atom();
        if (t == "(") { decimal v = Summe(); Erwarte(")"); return v; }
        if (decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n)) return n;
        if (t is "min" or "max" or "round_currency")
        {
            Erwarte("("); decimal a = Summe(); decimal res;
            if (t == "round_currency") res = decimal.Round(a, 2, MidpointRounding.AwayFromZero);
            else { Erwarte(","); decimal b = Summe(); res = t == "min" ? Math.Min(a,b) : Math.Max(a,b); }
            Erwarte(")"); return res;
        }
        // A name with no value counts as 0, and HatWert becomes true only once some name returns a
        // value.
        var w = wert(t);
        HatWert |= w.HasValue;
        return w ?? 0m;
    }
    private void Erwarte(string x) { if (i >= tokens.Length || tokens[i++] != x) throw new InvalidDataException("Ungültige Katalogformel."); }
}
