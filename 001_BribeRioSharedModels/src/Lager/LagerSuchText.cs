using BribeRio.SharedModels.Suche;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Enthält den normalisierten Suchtext, eine Variante mit Umlaut-Umschreibung und eine kompakte Form.
/// </summary>
public readonly struct LagerSuchText
{
    /// <summary>
    /// default(LagerSuchText) leaves all three texts null. IstLeer uses IsNullOrEmpty, so such a
    /// value still counts as empty.
    /// </summary>
    private LagerSuchText(string norm, string umlautE, string kompakt)
    {
        Norm = norm;
        UmlautE = umlautE;
        Kompakt = kompakt;
    }

    /// <summary>Normalisierter Suchtext.</summary>
    public string Norm { get; }

    /// <summary>Suchtext in der Umlaut-Umschreibung.</summary>
    public string UmlautE { get; }

    /// <summary>Kompakte Form des normalisierten Suchtexts.</summary>
    public string Kompakt { get; }

    /// <summary>True, wenn nach der Normalisierung nichts uebrig bleibt.</summary>
    public bool IstLeer => string.IsNullOrEmpty(Norm);

    public static LagerSuchText Aus(string? roh)
    {
        var norm = SuchNormalisierung.Normalisiere(roh);
        // If nothing survives normalisation, all three forms are empty, and no umlaut variant is
        // built from the raw text.
        if (norm.Length == 0)
        {
            return new LagerSuchText(string.Empty, string.Empty, string.Empty);
        }

        // The umlaut variant is built from the raw input, not from norm, while the compact form is
        // built from norm.
        return new LagerSuchText(norm, LagerBuchenSuche.MitUmlautE(roh), SuchNormalisierung.Kompakt(norm));
    }
}
