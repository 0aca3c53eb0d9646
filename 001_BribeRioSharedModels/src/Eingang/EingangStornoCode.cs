namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Ergebnis der Storno-Prüfung. Eine disponierte oder bereits an die Werkstatt
    /// übergebene Position blockiert das Storno hart, statt sich mitzustornieren.
    /// </summary>
    public enum EingangStornoCode
    {
        /// <summary>
        /// Only the Blockiert codes (20 and above) stop a cancellation; ErlaubtMitWarnung still
        /// lets it proceed.
        /// </summary>
        Erlaubt = 0,
        ErlaubtMitWarnung = 10,
        /// <summary>
        /// Positions already handed over block the cancellation instead of being cancelled along
        /// with it.
        /// </summary>
        BlockiertWerkstattUebergabe = 20,
        BlockiertBereitsStorniert = 30
    }
}
