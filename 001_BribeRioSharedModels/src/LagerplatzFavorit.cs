using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("lagerplatz_favoriten")]
    public class LagerplatzFavorit : BaseModel
    {
        [Column("erstelldatum")]
        public DateTime Erstelldatum { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }
    }
}
