/*
 * Maps one spare part row of a problem template, tied to the template by VorlageId and to a firm.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturProblemVorlageErsatzteile")]
    public class ReparaturProblemVorlageErsatzteil : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("vorlage_id")]
        public int VorlageId { get; set; }
    }
}
