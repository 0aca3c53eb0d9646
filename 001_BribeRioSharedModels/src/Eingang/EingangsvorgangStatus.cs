namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Bearbeitungsstatus des Eingangsvorgangs. Die technische Zuordnung zum Service-Prozess
    /// liegt auf der Position (Verbindlich, Disponion) und nicht hier.
    /// </summary>
    public enum EingangsvorgangStatus
    {
        /// <summary>
        /// BereitZurUebergabe is 25, between 20 and 30, so numeric order still matches the
        /// processing order.
        /// </summary>
        AufnahmeOffen = 0,
        DispositionOffen = 10,
        KlaerungErforderlich = 20,
        BereitZurUebergabe = 25,
        Abgeschlossen = 30,
        /// <summary>
        /// Storniert is 90, apart from the normal states, like the cancelled states in the other
        /// enums.
        /// </summary>
        Storniert = 90
    }
}
