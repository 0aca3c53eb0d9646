namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Keins is 0, so an unset value reads as Keins.
    /// </summary>
    public enum AenderungsZielArt
    {
        Keins,
        Beleg,
        Kunde,
        Artikel,
        Lieferant,
        Sendung,
        Lagerort,
        Reklamation
    }
}
