using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Kategorien")]
    public class KalenderKategorie : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("Aktiv")]
        public bool Aktiv { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Farbe")]
        public string Farbe { get; set; } = string.Empty;

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("Icon")]
        public string Icon { get; set; } = string.Empty;

        [Column("Sortierung")]
        public int Sortierung { get; set; }

        [Column("Name")]
        public string Name { get; set; } = string.Empty;
    }
}
