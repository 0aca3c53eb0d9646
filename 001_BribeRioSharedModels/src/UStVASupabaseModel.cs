using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("UStVA")]
    public class UStVASupabaseModel : BaseModel
    {

    }
}
