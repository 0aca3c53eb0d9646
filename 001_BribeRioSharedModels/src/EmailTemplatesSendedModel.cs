using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailTemplatesSended")]
    public class EmailTemplatesSendedModel : BaseModel
    {
        [PrimaryKey("ID", false)]
        public int ID { get; set; }

        [Column("FirmaID")]
        public int FirmaID { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
