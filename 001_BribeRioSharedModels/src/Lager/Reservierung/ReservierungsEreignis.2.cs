namespace BribeRio.SharedModels.Lager.Reservierung
{
    /// <summary>
    /// Ereignisart einer Reservierung — Reservieren, Freigeben, Verbrauchen, Liefern und
    /// Änderungen am zugrunde liegenden Bedarf bzw. Artikel.
    /// </summary>
    public enum ReservierungsEreignis : short
    {
        /// <summary>
        /// Values start at 1, so the default value 0 names no event.
        /// </summary>
        Reserviert = 1,
        Freigegeben = 2,
        Verbraucht = 3,
        Geliefert = 4,
        LieferungZurueckgenommen = 5,
        BedarfAngelegt = 6,
        BedarfGeaendert = 7,
        ArtikelGeaendert = 8,
    }
}
