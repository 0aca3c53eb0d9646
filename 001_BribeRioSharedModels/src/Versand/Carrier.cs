/*
 * Maps a row of the carrier table: id, company, a Name that starts empty and an optional Code.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("carrier")]
    public class Carrier : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("code")]
        public string? Code { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("name")]
        public string Name { get; set; } = string.Empty;
    }
}
