/*
 * Row mapping for the table "zahlungszuordnungen" through Postgrest attributes. It links one money
 * movement to a document or a receipt with an amount and a type.
 */
using Newtonsoft.Json;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Ordnet einen Bewegungsposten einem Dokument oder Beleg zu.
    /// </summary>
    [Table("zahlungszuordnungen")]
    public class PaymentAllocation : BaseModel
    {
        /// <summary>
        /// False means the id is not written on insert, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("zahlungsvorgang_id")]
        public int PaymentTransactionId { get; set; }

        [Column("dokument_id")]
        public int? DokumentId { get; set; }

        [Column("beleg_id")]
        public int? BelegId { get; set; }

        [Column("betrag")]
        public decimal Betrag { get; set; }

        /// <summary>
        /// New rows default to Zahlung, a money movement, unless the type is set.
        /// </summary>
        [Column("typ")]
        public PaymentAllocationType Typ { get; set; } = PaymentAllocationType.Zahlung;
    }
}
