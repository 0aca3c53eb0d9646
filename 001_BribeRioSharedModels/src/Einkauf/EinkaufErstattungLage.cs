namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Lage des Geldes.
    /// </summary>
    public enum EinkaufErstattungLage
    {
        /// <summary>
        /// Gegenstandslos is 0 and therefore the default, so an unset value reads as not
        /// applicable, not as open.
        /// </summary>
        Gegenstandslos = 0,
        Offen = 1,
        Erhalten = 2,
        Ohne = 3
    }
}
