namespace BribeRio.SharedModels.Eingang
{
    /// <summary>
    /// Ergebnis der serverseitigen Validierung einer Serviceanfrage — unabhängig vom UI.
    /// </summary>
    public enum ServiceanfrageValidierungCode
    {
        /// <summary>
        /// Only Gueltig is 0, so any nonzero code counts as not passing.
        /// </summary>
        Gueltig = 0,
        /// <summary>
        /// NichtErforderlich is a result of its own and is not an error like
        /// PflichtkombinationFehlt.
        /// </summary>
        NichtErforderlich = 10,
        /// <summary>
        /// Pflichtkombination aus Statuswert, Wartegrund und Wiedervorlage bzw. Abschlussgrund
        /// ist nicht erfüllt oder enthält einen Wert außerhalb
        /// der fachlich zulässigen Kombination.
        /// </summary>
        PflichtkombinationFehlt = 20
    }
}
