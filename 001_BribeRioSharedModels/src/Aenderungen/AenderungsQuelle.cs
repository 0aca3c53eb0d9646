namespace BribeRio.SharedModels.Aenderungen
{
    /// <summary>
    /// Aktivitaetsprotokoll is 0; inserting a member shifts every later number.
    /// </summary>
    public enum AenderungsQuelle
    {
        Aktivitaetsprotokoll,
        Logger,
        Belegchronik,
        Lagerjournal,
        Lagerplatz,
        Eingangsbuch,
        Reklamation,
        LiveSyncer
    }
}
