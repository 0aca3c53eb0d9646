namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Ergebnis des eng auf den Vorgang begrenzten Mutationsidempotenz-Nachweises.
    /// </summary>
    public enum EingangIdempotenzStatus
    {
        /// <summary>
        /// Neu is 0 and therefore the default, so an unset result reads as a first execution.
        /// </summary>
        Neu = 0,
        /// <summary>
        /// A repeat is told apart from a conflict, so a repeat can return the earlier result.
        /// </summary>
        IdentischeWiederholung = 10,
        Konflikt = 20
    }
}
