namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Welcher Stapel der Eingangsrechnungen gerade angesehen wird.
    /// </summary>
    public enum EinkaufRechnungStapel
    {
        /// <summary>
        /// Alle is 0 and therefore the default view.
        /// </summary>
        Alle = 0,
        NichtVerknuepft = 1,
        ZuPruefen = 2,
        FreigabeOffen = 3
    }
}
