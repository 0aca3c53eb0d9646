/*
 * Holds one settable record that ties a receipt id and month to a base amount, a rate and a JSON
 * text.
 */
namespace BribeRio.SharedModels.Tax.UStVa
{
    /// <summary>Reproduzierbarer Eintrag für eine genutzte Anlagenbewertung.</summary>
    public sealed class UStVaAnlagenNutzung
    {
        public int BelegId { get; set; }
        public int Monat { get; set; }
        public decimal Bemessungsgrundlage { get; set; }
        public decimal Steuersatz { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string AnlageSteuerdatenJson { get; set; } = string.Empty;
    }
}
