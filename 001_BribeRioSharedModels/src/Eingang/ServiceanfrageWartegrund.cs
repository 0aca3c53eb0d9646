namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Fachlicher Grund für einen Wartestatus. Darf nur im Wartestatuswert selbst bestehen.
    /// </summary>
    public enum ServiceanfrageWartegrund
    {
        /// <summary>
        /// Keiner (0) is the default and is the only value allowed outside a waiting status.
        /// </summary>
        Keiner = 0,
        Kundenrueckmeldung = 10,
        Einsendung = 20,
        Dritter = 30
    }
}
