namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// Dringlichkeit einer Preiswarnung.
    /// </summary>
    public enum ProductPriceSeverity
    {
        /// <summary>
        /// Values rise with urgency, so severities compare numerically: Kritisch (2) &gt; Warnung
        /// (1) &gt; Info (0).
        /// </summary>
        Info = 0,
        Warnung = 1,
        Kritisch = 2
    }

    /// <summary>
    /// Art einer Preiswarnung.
    /// </summary>
    public enum ProductPriceWarningType
    {
        PreisUnterDurchschnitt = 0,
        NegativeMarge = 1,
        NiedrigeMarge = 2
    }
}
