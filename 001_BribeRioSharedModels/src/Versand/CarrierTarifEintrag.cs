using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("carrier_tarif_eintraege")]
    public class CarrierTarifEintrag : BaseModel
    {
        [Column("carrier_id")]
        public int CarrierId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("max_breite_cm")]
        public decimal MaxBreiteCm { get; set; }

        [Column("max_gewicht_kg")]
        public decimal MaxGewichtKg { get; set; }

        [Column("max_gurtmass_cm")]
        public decimal MaxGurtmassCm { get; set; }

        [Column("max_hoehe_cm")]
        public decimal MaxHoeheCm { get; set; }

        [Column("max_laenge_cm")]
        public decimal MaxLaengeCm { get; set; }

        [Column("preis")]
        public decimal Preis { get; set; }

        [Column("produkt_code")]
        public string ProduktCode { get; set; } = string.Empty;

        [Column("produkt_name")]
        public string ProduktName { get; set; } = string.Empty;

        [Column("sort_order")]
        public int SortOrder { get; set; }
    }
}
