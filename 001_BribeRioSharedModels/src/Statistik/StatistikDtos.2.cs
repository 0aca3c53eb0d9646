namespace BribeRio.SharedModels.Statistik
{
    #region Enums

    /// <summary>
    /// Wirkung einer Belegart auf den Statistik-Umsatz einer Position/eines Beleges.
    /// Negativ für Gutschrift, Stornorechnung, Retoure, Auftragskorrektur/-storno,
    /// Lieferscheinkorrektur/-storno, Rechnungskorrektur/-storno/-storno-und-neu;
    /// Positiv für Rechnung, Auftrag, Lieferschein, Angebot.
    /// </summary>
    public enum StatistikUmsatzWirkung
    {
        /// <summary>Der Beleg geht nicht in die Umsatz-Auswertung ein (Entwurf, abgelehnt, storniert, …)</summary>
        Keine = 0,
        Positiv = 1,
        /// <summary>
        /// The value cast to int works as a sign factor. An amount of 100 counts as +100 with
        /// Positiv, -100 with Negativ and 0 with Keine.
        /// </summary>
        Negativ = -1
    }

    /// <summary>Margenklasse eines Artikels.</summary>
    public enum MargenKlasse
    {
        /// <summary>
        /// Unbekannt is 0, so an article without a computed margin defaults to it rather than to
        /// Niedrig.
        /// </summary>
        Unbekannt = 0,
        Niedrig = 1,
        Mittel = 2,
        Hoch = 3
    }

    /// <summary>Art einer Statistik-Warnung.</summary>
    public enum StatistikWarnungArt
    {
        NegativeMarge = 0,
        HoherRabatt = 1,
        Ladenhueter = 2,
        VerkaufUnterEinkauf = 3
    }

    #endregion
}
