using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_AuftragArbeitsgaenge")]
    public class AuftragArbeitsgang : BaseModel
    {
        [Column("AgNummer")]
        public string AgNummer { get; set; } = string.Empty;

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("SortOrder")]
        public string SortOrder { get; set; } = string.Empty;
    }
}
