using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax
{
    [Table("oss_steuersaetze")]
    public class OssSteuersatzZeile : BaseModel
    {

    }
}
