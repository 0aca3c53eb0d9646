namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Von wo die Zeile stammt. Die Zeilenart verrät es.
    /// </summary>
    public enum DreiWegeHerkunft
    {
        /// <summary>
        /// Implicit values 0 to 2, so Bestellung is the default origin of a row.
        /// </summary>
        Bestellung,
        NurAngekommen,
        NurBerechnet
    }
}
