/*
 * Holds one search term in raw, normalized and compact number form, all computed once in the
 * constructor.
 */
namespace BribeRio.SharedModels.Suche;

public sealed class SuchBegriff
{
    public SuchBegriff(string roh)
    {
        Roh = roh ?? string.Empty;
        Norm = SuchNormalisierung.Normalisiere(Roh);
        string text = SuchNormalisierung.Kompakt(Norm);
        // Nummernform stays empty unless the compact form has at least two characters including a
        // digit, so "7" or "ab" give none.
        Nummernform = ((text.Length >= 2 && text.Any(char.IsDigit)) ? text : string.Empty);
    }

    public string Roh { get; }

    public string Norm { get; }

    public string Nummernform { get; }

    public override string ToString()
    {
        return Roh;
    }
}
