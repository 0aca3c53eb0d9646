using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("mahnungen")]
    public class MahnungSupabaseModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("notiz")]
        public string Notiz { get; set; } = string.Empty;

        [Column("status")]
        public string Status { get; set; } = string.Empty;

        [Column("zahlungsfrist")]
        public string Zahlungsfrist { get; set; } = string.Empty;
    }
}
