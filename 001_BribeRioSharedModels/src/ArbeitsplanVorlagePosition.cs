using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ArbeitsplanVorlagePositionen")]
    public class ArbeitsplanVorlagePosition : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("AgNummer")]
        public string AgNummer { get; set; } = string.Empty;

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("SortOrder")]
        public string SortOrder { get; set; } = string.Empty;

        [Column("VorlageId")]
        public int VorlageId { get; set; }
    }
}
