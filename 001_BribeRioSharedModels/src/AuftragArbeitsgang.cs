using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_AuftragArbeitsgaenge")]
    public class AuftragArbeitsgang : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("AgNummer")]
        public string AgNummer { get; set; } = string.Empty;

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("QrToken")]
        public string QrToken { get; set; } = string.Empty;

        [Column("ReparaturId")]
        public int ReparaturId { get; set; }

        [Column("SortOrder")]
        public string SortOrder { get; set; } = string.Empty;
    }
}
