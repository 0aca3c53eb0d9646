/*
 * Maps one row of the ebay_abgleich_status table, keyed by firma_id, to a Supabase Postgrest
 * model.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("ebay_abgleich_status")]
    public class EbayAbgleichStatus : BaseModel
    {
        /// <summary>
        /// The true flag sends firma_id on insert, so callers must set it themselves.
        /// </summary>
        [PrimaryKey("firma_id", true)]
        public int FirmaId { get; set; }

        /// <summary>
        /// Ignore drops null from the sent payload, so null does not clear a stored value.
        /// </summary>
        [Column("letzter_lauf", NullValueHandling.Ignore)]
        public DateTimeOffset? LetzterLauf { get; set; }

        [Column("letzter_fehler", NullValueHandling.Ignore)]
        public DateTimeOffset? LetzterFehler { get; set; }

        [Column("meldung")]
        public string Meldung { get; set; }

        [Column("intervall_minuten")]
        public int IntervallMinuten { get; set; }
    }
}
