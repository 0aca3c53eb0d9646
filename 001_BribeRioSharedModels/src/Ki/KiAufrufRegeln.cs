namespace BribeRio.SharedModels.Ki;

/// <summary>
/// Aufbauregeln fuer KI-Aufrufe: Modellnamen, Preisrang, welche Optionen ein Modell
/// annimmt, und die Vorpruefung des Kostenstellen-Schluessels.
/// </summary>
public static class KiAufrufRegeln
{
    /// <summary>Name des Hauptmodells.</summary>
    public const string DeploymentStandard = "gpt-5-mini";

    /// <summary>Schluessel der Einstellung fuer das Hauptmodell.</summary>
    public const string SchluesselDeploymentStandard = "Ki:DeploymentStandard";

    /// <summary>Modell fuer kurze Texte.</summary>
    public const string DeploymentSchnell = "gpt-5-mini";

    /// <summary>Kleinstes Modell (Preisrang 0).</summary>
    public const string DeploymentWinzig = "gpt-5-nano-deepsearch";

    /// <summary>Weiteres kleinstes Modell (Preisrang 0).</summary>
    public const string DeploymentWinzigProsa = "gpt-5.4-nano-deepsearch";

    /// <summary>Modell fuer anspruchsvolle Analysen.</summary>
    public const string DeploymentStark = "gpt-5";

    /// <summary>Schluessel der Einstellung fuer das starke Modell.</summary>
    public const string SchluesselDeploymentStark = "Ki:DeploymentStark";

    /// <summary>Rueckfall, wenn das Hauptmodell scheitert.</summary>
    public const string DeploymentRueckfall = "gpt-4.1";

    /// <summary>Hoechstlaenge des Kostenstellen-Schluessels.</summary>
    public const int FeatureMaxLaenge = 64;

    /// <summary>
    /// Preisrang: 0 winzig, 1 schnell, 2 Vorgabe und unbekannt, 3 stark.
    /// </summary>
    public static int PreisRang(string? deployment)
    {
        // A blank name ranks like the default model.
        if (string.IsNullOrWhiteSpace(deployment))
        {
            // Ohne Modellnamen gilt die Vorgabe.
            return 2;
        }
        var d = deployment.Trim();
        // Both tiny models share rank 0.
        if (string.Equals(d, DeploymentWinzig, StringComparison.OrdinalIgnoreCase)
            || string.Equals(d, DeploymentWinzigProsa, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        // DeploymentSchnell is the same string as DeploymentStandard, so the main model ranks 1.
        // Rank 2 is then left for blank and unknown names, such as the fallback.
        if (string.Equals(d, DeploymentSchnell, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        // This is an exact comparison, so "gpt-5-mini" does not reach rank 3.
        return string.Equals(d, DeploymentStark, StringComparison.OrdinalIgnoreCase) ? 3 : 2;
    }

    /// <summary>
    /// Ob Temperatur und top_p gesetzt werden duerfen: nicht bei Modellen, deren Name mit
    /// <c>gpt-5</c>, <c>o1</c>, <c>o3</c> oder <c>o4</c> beginnt.
    /// </summary>
    public static bool ErlaubtSampling(string? deployment)
    {
        if (string.IsNullOrWhiteSpace(deployment))
        {
            // Ohne Modellnamen ist unbekannt, welches Modell antwortet: kein Sampling.
            return false;
        }
        var d = deployment.Trim();
        // This is a prefix test, so every gpt-5 constant here is excluded, including
        // "gpt-5.4-nano-deepsearch". Of the constants, only the fallback allows sampling.
        return !d.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase)
               && !d.StartsWith("o1", StringComparison.OrdinalIgnoreCase)
               && !d.StartsWith("o3", StringComparison.OrdinalIgnoreCase)
               && !d.StartsWith("o4", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ob der Aufruf den Denkaufwand stellen darf: nur bei den bekannten Modellen
    /// <see cref="DeploymentStandard"/>, <see cref="DeploymentWinzig"/>,
    /// <see cref="DeploymentWinzigProsa"/> und <see cref="DeploymentStark"/>.
    /// </summary>
    public static bool ErlaubtDenkaufwand(string? deployment)
    {
        if (string.IsNullOrWhiteSpace(deployment))
        {
            // Ohne Modellnamen kein Denkaufwand.
            return false;
        }
        var d = deployment.Trim();
        // These are exact names only. DeploymentSchnell is covered because it equals
        // DeploymentStandard, while the fallback is excluded.
        return string.Equals(d, DeploymentStandard, StringComparison.OrdinalIgnoreCase)
               || string.Equals(d, DeploymentWinzig, StringComparison.OrdinalIgnoreCase)
               || string.Equals(d, DeploymentWinzigProsa, StringComparison.OrdinalIgnoreCase)
               || string.Equals(d, DeploymentStark, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ergebnis einer lokalen Vorpruefung eines Kostenstellen-Schluessels
    /// (<c>null</c> = in Ordnung). <see cref="FeatureMaxLaenge"/>.
    /// </summary>
    public static string? PruefeFeature(string? feature)
    {
        // A key of only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(feature))
        {
            return "Feature fehlt.";
        }
        // The untrimmed length counts, so surrounding spaces count too. 64 characters pass and 65
        // fail.
        return feature.Length <= FeatureMaxLaenge ? null : $"Feature darf höchstens {FeatureMaxLaenge} Zeichen haben.";
    }
}
