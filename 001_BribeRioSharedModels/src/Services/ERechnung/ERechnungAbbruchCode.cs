namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>Belegsicherer Aufbauabbruch statt einer hausfremden Ausnahme im Host-Prozess.</summary>
    public enum ERechnungAbbruchCode
    {
        /// <summary>
        /// Values are implicit from 0, so BelegartNichtUnterstuetzt is the default.
        /// </summary>
        BelegartNichtUnterstuetzt,
        KeineKopfdaten,
        KeinKunde,
        RechenwerkeUngueltig,
        AufbauFehlgeschlagen,
        SpeichernFehlgeschlagen,
        VerkaeuferKontaktFehlt,
    }
}
