/*
 * Holds fixed model deployment names and the small checks used before an AI call: a cost rank per
 * deployment, whether sampling settings are allowed, and a length check for the feature label. The
 * checks share no state, and those that compare deployment names trim them and ignore case.
 */
using System;

namespace BribeRio.SharedModels.Ki;

public static class KiAufrufRegeln
{
    public const string DeploymentStandard = "gpt-5-mini";
    /// <summary>Supabase-Einstellungsschlüssel für den aktuellen KI-Standard.</summary>
    public const string SchluesselDeploymentStandard = "Ki:DeploymentStandard";
    /// <summary>
    /// Because this is the same string as the standard deployment, PreisRang gives it rank 1.
    /// </summary>
    public const string DeploymentSchnell = DeploymentStandard;
    public const string DeploymentWinzig = "gpt-5-nano-deepsearch";
    public const string DeploymentWinzigProsa = "gpt-5.4-nano-deepsearch";
    public const string DeploymentRueckfall = "gpt-4.1";
    public const int FeatureMaxLaenge = 64;

    /// <summary>
    /// Returns 0 for either nano deployment, 1 for the standard one, and 2 for anything else,
    /// including null, blank or the fallback; for example " GPT-5-MINI " trims to the standard name
    /// and yields 1.
    /// </summary>
    public static int PreisRang(string? deployment)
    {
        if (string.IsNullOrWhiteSpace(deployment)) return 2;
        var d = deployment.Trim();
        if (string.Equals(d, DeploymentWinzig, StringComparison.OrdinalIgnoreCase)
            || string.Equals(d, DeploymentWinzigProsa, StringComparison.OrdinalIgnoreCase)) return 0;
        if (string.Equals(d, DeploymentSchnell, StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    /// <summary>
    /// This is a prefix test, so "gpt-5.4-nano-deepsearch" and "o3-mini" return false while
    /// "gpt-4.1" returns true; null or blank input also gives false.
    /// </summary>
    public static bool ErlaubtSampling(string? deployment)
    {
        if (string.IsNullOrWhiteSpace(deployment)) return false;
        var d = deployment.Trim();
        return !d.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase)
            && !d.StartsWith("o1",    StringComparison.OrdinalIgnoreCase)
            && !d.StartsWith("o3",    StringComparison.OrdinalIgnoreCase)
            && !d.StartsWith("o4",    StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an error message, or null when the label is valid; the length is counted before
    /// trimming, so surrounding spaces count toward the limit.
    /// </summary>
    public static string? PruefeFeature(string? feature)
    {
        if (string.IsNullOrWhiteSpace(feature)) return "Feature fehlt.";
        if (feature.Length > FeatureMaxLaenge)
            return $"Feature darf höchstens {FeatureMaxLaenge} Zeichen haben.";
        return null;
    }
}
