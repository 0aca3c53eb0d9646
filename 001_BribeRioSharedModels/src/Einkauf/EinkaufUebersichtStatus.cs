namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Rechnungsdeckung der Bestellung, als ein Begriff und nicht als zwei Balken mit je einer Zahl.
    /// Die Reihenfolge entscheidet über den sichtbaren Wert: Steht einer aus
    /// der Reihe der Deckung unter einem, der sie verdeckt, etwa eine abgedeckte Menge über einem
    /// laufenden Preisvergleich, gewinnt der Mangel.
    /// </summary>
    public enum EinkaufUebersichtStatus
    {
        /// <summary>Noch nicht abgedeckt.</summary>
        Fehlt = 0,
        /// <summary>Anteilig abgedeckt.</summary>
        Teilweise = 1,
        /// <summary>Vollständig abgedeckt.</summary>
        Abgedeckt = 2,
        /// <summary>Mehr berechnet als bestellt.</summary>
        MehrBerechnet = 3,
        /// <summary>Der Preisvergleich weicht ab, bevor irgendetwas als deckungsgleich gilt.</summary>
        PreisWeichtAb = 4,
        /// <summary>Der Preisvergleich ist noch nicht erfolgt.</summary>
        PreisNichtGeprueft = 5
    }
}
