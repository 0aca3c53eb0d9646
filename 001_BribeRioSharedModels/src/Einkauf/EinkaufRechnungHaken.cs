namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Lage der Rechnung.
    /// </summary>
    public enum EinkaufRechnungHaken
    {
        /// <summary>
        /// NichtNoetig is 0, so an unset value means no invoice is required rather than that one is
        /// missing.
        /// </summary>
        NichtNoetig = 0,
        Vorhanden = 1,
        Fehlt = 2
    }
}
