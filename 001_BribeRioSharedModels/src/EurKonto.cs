using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EurKonto")]
    public class EurKonto : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("FirmaId")]
        public int FirmaId { get; set; }
    }
}
