/*
 * Maps a row of absender_profile, holding only its id and the owning FirmaId.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("absender_profile")]
    public class AbsenderProfil : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }
    }
}
