namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Farbwert eines Fortschrittspunkts. Statt des roten Wortes im Datenmodell.
    /// Errechnet steht unter den Punkten; die Farbe bleibt wieder wie bei
    /// Eingang.Cluster.Punkt.Ton der Zahl, die sie zeigt.
    /// </summary>
    public enum FortschrittPunktTon
    {
        /// <summary>Noch nicht begonnen.</summary>
        Offen = 0,

        /// <summary>Begonnen, angehalten; eigener Begriff statt frei vergebener Codes.</summary>
        Ruhend = 1,

        /// <summary>In Arbeit.</summary>
        Laufend = 2,

        /// <summary>Fertig.</summary>
        Fertig = 3
    }
}
