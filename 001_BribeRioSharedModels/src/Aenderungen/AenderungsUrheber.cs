namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Unbekannt is 0, so an unset value reads as Unbekannt.
    /// </summary>
    public enum AenderungsUrheber
    {
        Unbekannt,
        Ki,
        Automatik,
        Person
    }
}
