/*
 * Maps an ebay_import_limiter row that records, per date, firm and user, how many orders and
 * products were imported.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("ebay_import_limiter")]
    public class eBayLimiter : BaseModel
    {
        /// <summary>
        /// Both counts are nullable, so a row can hold no count instead of 0.
        /// </summary>
        [Column("AnzahlImportBestellungen")]
        public int? AnzahlImportBestellungen { get; set; }

        [Column("AnzahlImportProdukte")]
        public int? AnzahlImportProdukte { get; set; }

        [Column("Datum")]
        public DateTime Datum { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }

        [PrimaryKey("id", false)]
        public int ID { get; set; }
    }
}
