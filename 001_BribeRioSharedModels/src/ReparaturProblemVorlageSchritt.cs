/*
 * Maps one step of a problem template. Steps of the same VorlageId take their order from
 * Reihenfolge.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturProblemVorlageSchritte")]
    public class ReparaturProblemVorlageSchritt : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        /// <summary>
        /// Sort position among the steps of one template.
        /// </summary>
        [Column("reihenfolge")]
        public int Reihenfolge { get; set; }

        [Column("vorlage_id")]
        public int VorlageId { get; set; }
    }
}
