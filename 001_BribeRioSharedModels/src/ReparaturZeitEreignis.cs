using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturZeitEreignisse")]
    public class ReparaturZeitEreignis : BaseModel
    {
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }

        [Column("zeitpunkt")]
        public string Zeitpunkt { get; set; } = string.Empty;
    }
}
