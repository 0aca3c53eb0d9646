using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailTemplateFolders")]
    public class EmailTemplateFolder : BaseModel
    {
        [PrimaryKey("ID", false)]
        public int ID { get; set; }

        [Column("FirmaID")]
        public int FirmaID { get; set; }

        [Column("Name")]
        public string? Name { get; set; }

        [Column("SortOrder")]
        public string SortOrder { get; set; } = string.Empty;
    }
}
