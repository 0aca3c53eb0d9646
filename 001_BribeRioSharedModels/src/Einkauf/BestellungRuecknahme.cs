namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Was das Zurücknehmen einer Bestellung verlangt: Lieferdatum entfernen, Freigabe zurücknehmen und gegebenenfalls
    /// einen neuen Status.
    /// </summary>
    public readonly partial record struct BestellungRuecknahme(
        bool LieferdatumEntfernen,
        bool FreigabeZuruecknehmen,
        EinkaufBestellStatus? NeuerStatus)
    {
        /// <summary>
        /// This needs no change: the date is kept, approval stays, and the status is unchanged.
        /// </summary>
        public static BestellungRuecknahme Keine => new(false, false, null);
    }
}
