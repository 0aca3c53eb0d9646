/*
 * Maps one spare part line of a repair in MV_ReparaturErsatzteile. It stores article number,
 * description, quantity and a note as its own columns next to the repair and firm ids.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturErsatzteile")]
    public class ReparaturErsatzteilPosition : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("artikelnummer")]
        public string? Artikelnummer { get; set; }

        [Column("bezeichnung")]
        public string? Bezeichnung { get; set; }

        /// <summary>
        /// Nullable, so a line can stand without a linked spare part record and rely on its stored
        /// text alone.
        /// </summary>
        [Column("ersatzteil_id")]
        public int? ErsatzteilId { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        /// <summary>
        /// Stored per line, so each line carries its own flag for whether its stock was reduced.
        /// </summary>
        [Column("lager_reduziert")]
        public bool LagerReduziert { get; set; }

        [Column("menge")]
        public decimal Menge { get; set; }

        [Column("notiz")]
        public string? Notiz { get; set; }

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }
    }
}
