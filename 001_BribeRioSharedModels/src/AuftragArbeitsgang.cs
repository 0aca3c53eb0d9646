using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_AuftragArbeitsgaenge")]
    public class AuftragArbeitsgang : BaseModel
    {
        /// <summary>
        /// false keeps id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("ag_nummer")]
        public string AgNummer { get; set; } = string.Empty;

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        /// <summary>
        /// Starts as an empty string, and nothing in this class generates the token.
        /// </summary>
        [Column("qr_token")]
        public string QrToken { get; set; } = string.Empty;

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }

        [Column("sort_order")]
        public int SortOrder { get; set; }
    }
}
