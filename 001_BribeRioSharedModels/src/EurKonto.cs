/*
 * Maps an account of table EurKonto for a firma; number and name are both nullable.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EurKonto")]
    public class EurKonto : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("Bezeichnung")]
        public string? Bezeichnung { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// Nummer is text, so leading zeros are kept.
        /// </summary>
        [Column("Nummer")]
        public string? Nummer { get; set; }
    }
}
