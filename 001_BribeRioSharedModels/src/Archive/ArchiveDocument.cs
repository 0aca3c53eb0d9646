using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Archive
{
    [Table("ArchiveDocuments")]
    public class ArchiveDocument : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }
    }
}
