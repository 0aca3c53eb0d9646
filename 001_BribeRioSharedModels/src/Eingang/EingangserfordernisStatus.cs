namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Ob ein Eingang erfasst werden muss. Auf sich selbst bezogen, daher placement-unabhängig.
    /// </summary>
    public enum EingangserfordernisStatus
    {
        /// <summary>
        /// Erforderlich is 0, so an unset status defaults to required rather than to not required.
        /// </summary>
        Erforderlich = 0,
        NichtErforderlich = 10,
        Ungeklaert = 20
    }
}
