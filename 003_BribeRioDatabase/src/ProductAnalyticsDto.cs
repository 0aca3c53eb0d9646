/*
 * Holds one product's sales figures for the filtered period: identity and display text, quantity,
 * line count, net revenue, optional margin and price statistics, the last sale and the average gap
 * between sales, plus how many lines lacked a purchase price.
 */
namespace BribeRio.SharedModels.Statistik
{
    /// <summary>Verkaufskennzahlen eines Produkts im gefilterten Zeitraum.</summary>
    public class ProductAnalyticsDto
    {
        public int ProduktId { get; set; }
        public string ArtikelNr { get; set; } = "";
        public string Bezeichnung { get; set; } = "";
        public decimal VerkaufteMenge { get; set; }
        public int AnzahlPositionen { get; set; }
        public decimal UmsatzNetto { get; set; }
        public decimal? MargeNetto { get; set; }
        public decimal? MargeProzent { get; set; }
        public decimal? DurchschnittspreisNetto { get; set; }
        public decimal? MinPreisNetto { get; set; }
        public decimal? MaxPreisNetto { get; set; }
        public DateTime? LetzterVerkauf { get; set; }
        public double? DurchschnittTageZwischenVerkaeufen { get; set; }
        /// <summary>Positionen ohne Einkaufspreis; sie fehlen in der Marge.</summary>
        public int PositionenOhneEk { get; set; }
    }
}
