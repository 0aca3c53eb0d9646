using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ArbeitsplanVorlagen")]
    public class ArbeitsplanVorlage : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("Aktiv")]
        public bool Aktiv { get; set; }

        [Column("Artikelnummer")]
        public string? Artikelnummer { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }
    }
}
