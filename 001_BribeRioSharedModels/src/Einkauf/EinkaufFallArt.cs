namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Die Art des Falls. Ohne Fall gibt es nichts, was den Standardweg verlässt.
    /// </summary>
    public enum EinkaufFallArt
    {
        /// <summary>
        /// Has no 0 member, so default(EinkaufFallArt) is not a named value; a missing case has to
        /// be handled outside this enum.
        /// </summary>
        Defekt = 10,
        Falschlieferung = 20,
        Pruefung = 30,
        Retoure = 40
    }
}
