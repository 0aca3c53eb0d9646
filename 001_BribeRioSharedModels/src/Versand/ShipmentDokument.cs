/*
 * Maps a row of shipment_dokumente that pairs a shipment id with a document id, each pair under
 * its own key.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipment_dokumente")]
    public class ShipmentDokument : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("dokument_id")]
        public int DokumentId { get; set; }

        [Column("shipment_id")]
        public int ShipmentId { get; set; }
    }
}
