/*
 * Maps one row of MV_ReparaturMitarbeiter. Its column names mix casing, such as Id and Firma_Id
 * beside reparatur_id, and must match the table exactly.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturMitarbeiter")]
    public class ReparaturMitarbeiterZuordnung : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }
    }
}
