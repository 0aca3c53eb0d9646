using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturLaufkarten")]
    public class ReparaturLaufkarte : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }
    }
}
