namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Wie weit die Positionen der Rechnung die der Bestellung abdecken.
    /// Positionsweise, nicht aus einem Betragsvergleich.
    /// </summary>
    public enum PositionsDeckung
    {
        /// <summary>Zu der Bestellung liegt keine Rechnung vor.</summary>
        OhneRechnung = 0,

        /// <summary>Die Rechnung hat keine Positionen, also nichts, das sich decken ließe.</summary>
        OhnePositionen = 1,

        /// <summary>Jede Position der Rechnung liegt an einer Position der Bestellung.</summary>
        Vollstaendig = 2,

        /// <summary>Von der Bestellung fehlt noch etwas, dem keine Rechnungszeile gegenübersteht.</summary>
        Luecken = 3,

        /// <summary>Die Rechnung führt etwas, das nicht zur Bestellung gehört.</summary>
        Fremdes = 4,

        /// <summary>
        /// Die Rechnung ist summensynchron, sagt aber zu wenig, um sie deckungsmäßig zuzuordnen.
        /// </summary>
        OhneRechnungszeilen = 5
    }
}
