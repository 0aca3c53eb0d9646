/*
 * Logs one sent email in table EmailSendLog: the recipient, subject, send time, linked customer
 * and document, and its delivery status and message ids.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailSendLog")]
    public class EmailSendLogModel : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("betreff")]
        public string Betreff { get; set; } = string.Empty;

        [Column("dokument_id")]
        public int DokumentId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("kunde_id")]
        public int KundeId { get; set; }

        [Column("sent_at")]
        public DateTime SentAt { get; set; }

        [Column("emailTo")]
        public string To { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid User_Id { get; set; }

        /// <summary>
        /// The delivery status and its time are both nullable and stay null until a status is
        /// recorded.
        /// </summary>
        [Column("zustell_status")]
        public string? ZustellStatus { get; set; }

        [Column("zustell_status_at")]
        public DateTime? ZustellStatusAt { get; set; }

        [Column("message_id")]
        public string? MessageId { get; set; }

        /// <summary>
        /// Separate from MessageId: the id the sending provider gave the mail, nullable.
        /// </summary>
        [Column("provider_message_id")]
        public string? ProviderMessageId { get; set; }
    }
}
