namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Welcher Vorgang nebst der Bestellung läuft. Sie schließt sich mit der Art aus — zu einem
    /// Ergebnis gehört keine Retoure. Sonst tritt die Bestellung wieder voran.
    /// </summary>
    public enum EinkaufSonderwegArt
    {
        /// <summary>Kein Sonderweg. Es gilt die Reihe.</summary>
        Keiner = 0,

        /// <summary>Ein besonderer Vorgang — Falschlieferung, Prüfung, Klärfall, Verlust.</summary>
        BesondererVorgang = 1,

        /// <summary>Eine Retoure, die erledigt wurde.</summary>
        RetoureErledigt = 2,

        /// <summary>Eine Retoure, die schon läuft.</summary>
        Retoure = 3,

        /// <summary>Ein Klärfall.</summary>
        Klaerfall = 4
    }
}
