/*
 * Maps one entry of shipment_status_historie: which user acted on which shipment, when, and an
 * optional action text.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipment_status_historie")]
    public class ShipmentStatusHistorie : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("benutzer_id")]
        public Guid BenutzerId { get; set; }

        [Column("shipment_id")]
        public int ShipmentId { get; set; }

        [Column("zeitstempel")]
        public DateTime Zeitstempel { get; set; }

        [Column("aktion")]
        public string? Aktion { get; set; }

        /// <summary>
        /// Derived for display only; JsonIgnore keeps it out of the Newtonsoft JSON, and
        /// ToLocalTime treats an Unspecified kind as UTC.
        /// </summary>
        [JsonIgnore]
        public DateTime ZeitstempelLokal => Zeitstempel.ToLocalTime();
    }
}
