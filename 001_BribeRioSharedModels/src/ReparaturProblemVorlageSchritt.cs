using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturProblemVorlageSchritte")]
    public class ReparaturProblemVorlageSchritt : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("Reihenfolge")]
        public int Reihenfolge { get; set; }

        [Column("VorlageId")]
        public int VorlageId { get; set; }
    }
}
