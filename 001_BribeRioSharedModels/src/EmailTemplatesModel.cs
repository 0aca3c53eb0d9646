/*
 * Maps an email template row owned by a firma and user.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailTemplates")]
    public class EmailTemplatesModel : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int ID { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }

        /// <summary>
        /// Nullable: a template with a null FolderId sits in no folder.
        /// </summary>
        [Column("folder_id")]
        public int? FolderId { get; set; }
    }
}
