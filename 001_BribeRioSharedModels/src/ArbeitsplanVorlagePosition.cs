using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ArbeitsplanVorlagePositionen")]
    public class ArbeitsplanVorlagePosition : BaseModel
    {
        /// <summary>
        /// false keeps id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("ag_nummer")]
        public string AgNummer { get; set; } = string.Empty;

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        /// <summary>
        /// Order comes from SortOrder, not from Id.
        /// </summary>
        [Column("sort_order")]
        public int SortOrder { get; set; }

        [Column("vorlage_id")]
        public int VorlageId { get; set; }
    }
}
