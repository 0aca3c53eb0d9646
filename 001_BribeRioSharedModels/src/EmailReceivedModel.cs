/*
 * Maps one received email of table EmailReceived: addresses, subject, body text and preview,
 * folder, flags such as seen and favorite, AI analysis results, and links to customer, document,
 * group and assignee. Uid, UidValidity and FolderPath tie the row to the message on mail account
 * KontoId, and MessageId together with InReplyTo relates a reply to earlier mail.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailReceived")]
    public class EmailReceivedModel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// The analysis time is nullable, while the ai_ text columns next to it default to empty
        /// strings rather than null, so callers check them for emptiness.
        /// </summary>
        [Column("ai_analyzed_at")]
        public DateTime? AiAnalyzedAt { get; set; }

        [Column("ai_category")]
        public string AiCategory { get; set; } = string.Empty;

        [Column("ai_data_json")]
        public string AiDataJson { get; set; } = string.Empty;

        [Column("ai_lang")]
        public string AiLang { get; set; } = string.Empty;

        [Column("ai_summary_text")]
        public string AiSummaryText { get; set; } = string.Empty;

        [Column("assignee_user_id")]
        public Guid? AssigneeUserId { get; set; }

        /// <summary>
        /// Attachments are stored as JSON text; HasAttachments is a separate column and is not
        /// derived from this text here.
        /// </summary>
        [Column("attachmentsJson")]
        public string AttachmentsJson { get; set; } = string.Empty;

        [Column("betreff")]
        public string Betreff { get; set; } = string.Empty;

        [Column("bodyText")]
        public string BodyText { get; set; } = string.Empty;

        [Column("color_key")]
        public string ColorKey { get; set; } = string.Empty;

        [Column("datum")]
        public DateTime Datum { get; set; }

        [Column("dokument_id")]
        public int? DokumentId { get; set; }

        [Column("emailCc")]
        public string EmailCc { get; set; } = string.Empty;

        [Column("emailFrom")]
        public string EmailFrom { get; set; } = string.Empty;

        [Column("emailFromName")]
        public string EmailFromName { get; set; } = string.Empty;

        [Column("emailTo")]
        public string EmailTo { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("folder_path")]
        public string? FolderPath { get; set; }

        [Column("folder_role")]
        public string FolderRole { get; set; } = string.Empty;

        [Column("group_id")]
        public int? GroupId { get; set; }

        [Column("has_attachments")]
        public bool HasAttachments { get; set; }

        [Column("in_reply_to")]
        public string? InReplyTo { get; set; }

        [Column("is_favorite")]
        public bool IsFavorite { get; set; }

        [Column("is_seen")]
        public bool IsSeen { get; set; }

        [Column("konto_id")]
        public int KontoId { get; set; }

        /// <summary>
        /// KundeId, DokumentId and GroupId are nullable, so an unlinked mail carries null rather
        /// than 0.
        /// </summary>
        [Column("kunde_id")]
        public int? KundeId { get; set; }

        [Column("message_id")]
        public string? MessageId { get; set; }

        [Column("previewSnippet")]
        public string PreviewSnippet { get; set; } = string.Empty;

        [Column("status")]
        public int Status { get; set; }

        /// <summary>
        /// Kept as a long; a Uid identifies a message only together with the UidValidity of its
        /// folder, the pair the IMAP standard uses.
        /// </summary>
        [Column("uid")]
        public long Uid { get; set; }

        [Column("uidvalidity")]
        public long UidValidity { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }
    }
}
