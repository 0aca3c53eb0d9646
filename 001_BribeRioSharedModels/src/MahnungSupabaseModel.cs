using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("mahnungen")]
    public class MahnungSupabaseModel : BaseModel
    {

    }
}
