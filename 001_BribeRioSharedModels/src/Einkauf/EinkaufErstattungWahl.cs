namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Was die Bestellung erwartet.
    /// </summary>
    public enum EinkaufErstattungWahl
    {
        /// <summary>
        /// Erwartet is 0 and therefore the default choice.
        /// </summary>
        Erwartet = 0,
        Erhalten = 1,
        Keine = 2
    }
}
