/*
 * Maps one row of eingangbuch_Zahlungseingaenge: an incoming payment with amount, date and payment
 * kind text. It has optional links to a document, bank account and PayPal account, plus the
 * recording user and an external reference.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("eingangbuch_Zahlungseingaenge")]
    public class ZahlungseingangModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// Column names mix casing here (Bemerkung, ErfasstVon, UserId, erstelltAm), and each
        /// string must match the table's column exactly.
        /// </summary>
        [Column("Bemerkung")]
        public string? Bemerkung { get; set; }

        [Column("betrag")]
        public decimal Betrag { get; set; }

        /// <summary>
        /// Nullable, so a payment can be stored without a document, while EingangbuchId is always
        /// an int.
        /// </summary>
        [Column("dokument_id")]
        public int? DokumentId { get; set; }

        [Column("eingangbuch_id")]
        public int EingangbuchId { get; set; }

        [Column("ErfasstVon")]
        public string? ErfasstVon { get; set; }

        [Column("erstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("external_reference_key")]
        public string ExternalReferenceKey { get; set; } = string.Empty;

        [Column("FirmaBankverbindungId")]
        public int? FirmaBankverbindungId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("PaypalKontoId")]
        public int? PaypalKontoId { get; set; }

        [Column("UserId")]
        public Guid UserId { get; set; }

        [Column("zahlungsart")]
        public string? Zahlungsart { get; set; }

        [Column("zahlungsdatum")]
        public DateTime Zahlungsdatum { get; set; }
    }
}
