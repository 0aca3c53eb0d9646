namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Was beim Eintragen einer Rechnung geschehen ist.
    /// </summary>
    public enum EingangsrechnungAktion
    {
        /// <summary>Es konnte nichts passieren — die Rechnung kam ohne Bestellung.</summary>
        Nichts,
        /// <summary>Die Rechnung hängt an einer bestehenden Bestellung.</summary>
        Verknuepfen,
        /// <summary>Aus der Rechnung ist eine vormerkende Bestellung entstanden.</summary>
        Anlegen
    }
}
