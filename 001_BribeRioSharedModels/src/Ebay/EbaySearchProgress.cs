namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Mutable progress snapshot; counts are set by the search loop, not derived here.
    /// </summary>
    public sealed class EbaySearchProgress
    {
        public int CompletedSegments { get; set; }
        public int TotalSegments { get; set; }
        public int FoundCount { get; set; }
        public int FailedSegments { get; set; }
        public string CurrentMarket { get; set; } = "";
        public System.TimeSpan Elapsed { get; set; }
        public string LetzterFehler { get; set; } = "";           // letzter Fehler zur Anzeige
        public EbayLaufMetrik Metrik { get; set; }                // Metrik des Laufs

        /// <summary>
        /// Fortschritt in Prozent; 0, solange die Gesamtzahl der Segmente unbekannt ist.
        /// </summary>
        public int Prozent => TotalSegments > 0 ? (int)(100.0 * CompletedSegments / TotalSegments) : 0;
    }
}
