namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// The values follow the return's life cycle from draft to paid; Gesperrt and
    /// KorrekturErforderlich stand outside that sequence.
    /// </summary>
    public enum OssReturnStatus
    {
        Entwurf = 0,

        PruefungErforderlich = 1,

        Geprueft = 2,

        Freigegeben = 3,

        Exportiert = 4,

        Uebermittelt = 5,

        Bezahlt = 6,

        /// <summary>
        /// Locked, outside the normal sequence of states.
        /// </summary>
        Gesperrt = 7,

        /// <summary>
        /// Ein Steuerbetrag war im freigegebenen Stand geändert worden.
        /// Die Freigabe ist in diesem Zustand ungültig und muss wiederholt werden.
        /// </summary>
        KorrekturErforderlich = 8,
    }
}
