/*
 * Maps a calendar category of table Kalender_Kategorien: name, color, icon, sort position and
 * active flag for a firma.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Kategorien")]
    public class KalenderKategorie : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("aktiv")]
        public bool Aktiv { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("farbe")]
        public string Farbe { get; set; } = string.Empty;

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("icon")]
        public string Icon { get; set; } = string.Empty;

        /// <summary>
        /// The columns Sortierung and Name are capitalized, unlike the snake_case columns around
        /// them, and the mapping needs these exact names.
        /// </summary>
        [Column("Sortierung")]
        public int Sortierung { get; set; }

        [Column("Name")]
        public string Name { get; set; } = string.Empty;
    }
}
