/*
 * Maps one line of a purchase order in table EinkaufBestellPositionen, tied to its order through
 * BestellungId, with ordered, delivered and cancelled quantities, prices and VAT rate.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EinkaufBestellPositionen")]
    public class EinkaufBestellPosition : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ArtikelNr")]
        public string? ArtikelNr { get; set; }

        [Column("BestellungId")]
        public int BestellungId { get; set; }

        [Column("Bezeichnung")]
        public string? Bezeichnung { get; set; }

        [Column("EkPreisBrutto")]
        public decimal EkPreisBrutto { get; set; }

        [Column("EkPreisNetto")]
        public decimal EkPreisNetto { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("GelieferteMenge")]
        public decimal GelieferteMenge { get; set; }

        [Column("Menge")]
        public decimal Menge { get; set; }

        [Column("MwstSatz")]
        public decimal MwstSatz { get; set; }

        /// <summary>
        /// Computed, not a column: ordered minus delivered minus cancelled, never below zero. For
        /// Menge 10, GelieferteMenge 6 and StornierteMenge 3 it gives 1; with 12 delivered the sum
        /// is 10 - 12 - 3 = -5, so it gives 0.
        /// </summary>
        public decimal OffeneMenge => Math.Max(0m, Menge - GelieferteMenge - StornierteMenge);

        [Column("Position")]
        public int Position { get; set; }

        [Column("ProduktId")]
        public int ProduktId { get; set; }

        [Column("StornierteMenge")]
        public int StornierteMenge { get; set; }
    }
}
