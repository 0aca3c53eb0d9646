using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturProblemVorlageErsatzteile")]
    public class ReparaturProblemVorlageErsatzteil : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("VorlageId")]
        public int VorlageId { get; set; }
    }
}
