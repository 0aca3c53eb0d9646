/*
 * Maps a row of lagerplatz_favoriten: a favorite entry per user and firma with a creation time and
 * a sort position.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("lagerplatz_favoriten")]
    public class LagerplatzFavorit : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("benutzer_id")]
        public Guid BenutzerId { get; set; }

        [Column("erstelldatum")]
        public DateTime Erstelldatum { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// A plain int; nothing in this class keeps the values unique or gap-free.
        /// </summary>
        [Column("sort_order")]
        public int SortOrder { get; set; }
    }
}
