using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ArbeitsplanVorlagen")]
    public class ArbeitsplanVorlage : BaseModel
    {
        /// <summary>
        /// false keeps id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("aktiv")]
        public bool Aktiv { get; set; }

        /// <summary>
        /// Nullable, unlike Name, which starts as an empty string.
        /// </summary>
        [Column("artikelnummer")]
        public string? Artikelnummer { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("name")]
        public string Name { get; set; } = string.Empty;
    }
}
