/*
 * Maps a maintenance template row of MV_Wartungsvorlagen: database-assigned id, creation time,
 * owning firm id and name, with no schedule or machine fields.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_Wartungsvorlagen")]
    public class Wartungsvorlage : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("name")]
        public string Name { get; set; } = string.Empty;
    }
}
