using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_Ersatzteile")]
    public class ReparaturErsatzteilPosition : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("Artikelnummer")]
        public string? Artikelnummer { get; set; }

        [Column("Bezeichnung")]
        public string? Bezeichnung { get; set; }

        [Column("ErsatzteilId")]
        public int? ErsatzteilId { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("LagerReduziert")]
        public bool LagerReduziert { get; set; }

        [Column("Menge")]
        public decimal Menge { get; set; }

        [Column("Notiz")]
        public string? Notiz { get; set; }

        [Column("ReparaturId")]
        public int ReparaturId { get; set; }
    }
}
