namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>Darstellungston der Frist eines Falls.</summary>
    public enum FallFristTon
    {
        /// <summary>
        /// Ohne is 0, and the values rise with urgency up to Ueberfaellig (3).
        /// </summary>
        Ohne = 0,
        Ruhig = 1,
        Knapp = 2,
        Ueberfaellig = 3
    }

    /// <summary>Darstellungston des Status eines Falls.</summary>
    public enum FallStatusTon
    {
        Entwurf = 0,
        Laufend = 1,
        Wartend = 2,
        Erledigt = 3,
        Storniert = 4
    }
}
