
namespace BribeRio.SharedModels.Auftragsabschluss
{
    /// <summary>
    /// Plain class without table attributes.
    /// </summary>
    public class AuftragsabschlussMaterialSnapshot
    {
        public int Id { get; set; }

        public bool Abrechenbar { get; set; }

        public string Artikelnummer { get; set; } = string.Empty;

        public string Bezeichnung { get; set; } = string.Empty;

        public string Einheit { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, while VkPreis is not; an unset VkPreis reads as 0.
        /// </summary>
        public decimal? EkPreis { get; set; }

        public decimal Menge { get; set; }

        public int? ProduktId { get; set; }

        public int QuellMaterialId { get; set; }

        public decimal VkPreis { get; set; }
    }
}
