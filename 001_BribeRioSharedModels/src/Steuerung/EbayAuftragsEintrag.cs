/*
 * Immutable description of one entry in an eBay order, as held in EbayAuftragAnfrage.Eintraege.
 */
namespace BribeRio.SharedModels.Steuerung
{
    /// <summary>
    /// Beschreibt einen einzelnen Eintrag eines eBay-Auftrags.
    /// </summary>
    public sealed record EbayAuftragsEintrag
    {
        /// <summary>
        /// Starts as a new EbayBezug instance instead of null.
        /// </summary>
        public EbayBezug Bezug { get; init; } = new();
        public string Stand { get; init; } = "";
        public decimal? Preis { get; init; }
        public int? Menge { get; init; }
        public bool MengeAusBestand { get; init; }
        public EbayAenderung? Aenderung { get; init; }
    }
}
