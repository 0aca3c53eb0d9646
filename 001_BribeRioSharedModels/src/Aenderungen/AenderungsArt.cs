namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Angelegt is 0 and is what an unset value reads as.
    /// </summary>
    public enum AenderungsArt
    {
        Angelegt,
        Geloescht,
        Versendet,
        Status,
        Gebucht,
        Storniert,
        Geaendert,
        Sonstiges
    }
}
