using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipment_dokumente")]
    public class ShipmentDokument : BaseModel
    {

    }
}
