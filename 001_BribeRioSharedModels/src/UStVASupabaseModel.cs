using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("UStVA")]
    public class UStVASupabaseModel : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("FirmaId")]
        public int FirmaId { get; set; }

        [Column("Jahr")]
        public int Jahr { get; set; }

        [Column("Periode")]
        public string Periode { get; set; } = string.Empty;

        [Column("SpeicherVersion")]
        public int SpeicherVersion { get; set; }

        [Column("Status")]
        public string Status { get; set; } = string.Empty;
    }
}
