/*
 * Maps SiteOrders by a Guid key, which the true flag includes in inserts.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Web
{
    [Table("SiteOrders")]
    public class SiteOrder : BaseModel
    {
        [PrimaryKey("id", true)]
        public Guid Id { get; set; }
    }
}
