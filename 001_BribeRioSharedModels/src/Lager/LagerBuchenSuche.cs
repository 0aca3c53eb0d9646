using BribeRio.SharedModels.Suche;

namespace BribeRio.SharedModels.Lager;

public static class LagerBuchenSuche
{
    /// <summary>Die normalisierte Form mit umschriebenen Umlauten: ä → ae, ö → oe, ü → ue, ß → ss.</summary>
    public static string MitUmlautE(string? roh) =>
        SuchNormalisierung.Normalisiere(roh)
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
}
