namespace BribeRio.SharedModels.Lager.Reservierung
{
    /// <summary>
    /// Der fachliche Modus einer Bestandsbuchung aus dem Verkauf: buchen, stornieren oder löschen.
    /// </summary>
    public enum VerkaufsBuchungsModus
    {
        /// <summary>
        /// Buchen is 0, so an unset mode reads as booking.
        /// </summary>
        Buchen = 0,
        Storno = 1,
        Loeschen = 2,
    }
}
