/*
 * Maps one row of MV_ReparaturArbeitszeiten: a dated work entry with an activity text, tied to a
 * repair by ReparaturId and to a firm by Firma_Id.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturArbeitszeiten")]
    public class ReparaturArbeitszeit : BaseModel
    {
        /// <summary>
        /// Not sent on insert.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("datum")]
        public DateTime Datum { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }

        [Column("taetigkeit")]
        public string? Taetigkeit { get; set; }
    }
}
