namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Gestern is 0, so an unset value reads as Gestern.
    /// </summary>
    public enum AenderungsZeitraumArt
    {
        Gestern,
        SiebenTage,
        DreissigTage,
        DieserMonat
    }
}
