/*
 * Logs one AutomaNet sync attempt for an article in table automanet_sync_log: product, article
 * number, MPN, offer, value, quantity, HTTP status, success flag, message, attempt number and UTC
 * time.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Integrationen.AutomaNet
{
    [Table("automanet_sync_log")]
    public class AutomaNetSyncLogEintrag : BaseModel
    {
        /// <summary>
        /// The id is a long here, unlike the int key of AutomaNetKonfiguration.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("aktion_wert")]
        public decimal AktionWert { get; set; }

        [Column("artikel_nr")]
        public string ArtikelNr { get; set; } = string.Empty;

        [Column("erfolg")]
        public bool Erfolg { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("http_status")]
        public int HttpStatus { get; set; }

        [Column("meldung")]
        public string Meldung { get; set; } = string.Empty;

        /// <summary>
        /// Nullable: an entry without a quantity keeps null, not 0.
        /// </summary>
        [Column("menge")]
        public int? Menge { get; set; }

        [Column("mpn")]
        public string Mpn { get; set; } = string.Empty;

        [Column("offer_id")]
        public string OfferId { get; set; } = string.Empty;

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        [Column("versuch")]
        public int Versuch { get; set; }

        [Column("zeitpunkt_utc")]
        public DateTime ZeitpunktUtc { get; set; }
    }
}
