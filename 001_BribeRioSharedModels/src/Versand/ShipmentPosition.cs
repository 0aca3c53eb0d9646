/*
 * Maps one line item of a shipment in shipment_positionen. It holds article data, dimensions,
 * weights, net unit price, customs code and origin, and packed versus total quantity, and
 * ShipmentId ties each row to its shipment.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipment_positionen")]
    public class ShipmentPosition : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("artikel_nr")]
        public string ArtikelNr { get; set; } = string.Empty;

        [Column("bezeichnung")]
        public string Bezeichnung { get; set; } = string.Empty;

        [Column("breite_cm")]
        public decimal BreiteCm { get; set; }

        /// <summary>
        /// Weights are nullable, so null means no weight is stored, while the dimensions above and
        /// below are non-nullable and read 0 when unset.
        /// </summary>
        [Column("einzelgewicht_kg")]
        public decimal? EinzelgewichtKg { get; set; }

        [Column("einzelpreis_netto")]
        public decimal EinzelpreisNetto { get; set; }

        [Column("gesamtgewicht_kg")]
        public decimal? GesamtgewichtKg { get; set; }

        [Column("hoehe_cm")]
        public decimal HoeheCm { get; set; }

        [Column("hs_code")]
        public string HsCode { get; set; } = string.Empty;

        [Column("laenge_cm")]
        public decimal LaengeCm { get; set; }

        /// <summary>
        /// Packed and total quantity are independent ints; the model does not limit packed to the
        /// total.
        /// </summary>
        [Column("menge_gepackt")]
        public int MengeGepackt { get; set; }

        [Column("menge_gesamt")]
        public int MengeGesamt { get; set; }

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        [Column("shipment_id")]
        public int ShipmentId { get; set; }

        /// <summary>
        /// Free text here; the shared ZollUrsprungsland.Normalisiert helper trims it and
        /// upper-cases two-letter codes.
        /// </summary>
        [Column("ursprungsland")]
        public string Ursprungsland { get; set; } = string.Empty;

        /// <summary>Positionen zählen für die Paketaufteilung, solange sie nicht ausdrücklich ausgenommen sind.</summary>
        [Column("ist_versand_relevant")]
        public bool IstVersandRelevant { get; set; } = true;
    }
}
