/*
 * Maps a row of table EmailTemplatesSended with its id, firma and user.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailTemplatesSended")]
    public class EmailTemplatesSendedModel : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int ID { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
