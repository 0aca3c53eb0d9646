/*
 * Describes an e-mail draft stored in the EmailDrafts table, together with the attachment records
 * it carries as JSON. EmailDraftModel maps columns for firm, user, customer and document links,
 * recipients, subject, HTML body, signature, reply headers and bookkeeping fields. Attachments
 * live as a JSON string in AttachmentsJson and are exposed as a list through Attachments.
 * NormalizeForPersistence replaces nulls with empty values before a save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// A plain record serialized by Newtonsoft into AttachmentsJson. The content can travel inline
    /// as Base64 alongside the path, size and hash text, and IsMissing is a separate flag carried
    /// with each entry.
    /// </summary>
    public class EmailDraftAttachment
    {
        public string? FilePath { get; set; }
        public string? FileName { get; set; }
        public long FileSizeInBytes { get; set; }
        public string? ContentType { get; set; }
        public string? ContentBase64 { get; set; }
        public string? Sha256 { get; set; }
        public bool IsMissing { get; set; }
    }

    [Table("EmailDrafts")]
    public class EmailDraftModel : BaseModel, INotifyPropertyChanged
    {
        private int id;
        /// <summary>
        /// The false argument keeps the key out of insert payloads so the database assigns it.
        /// Unlike the Einkauf models, these setters raise PropertyChanged on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        [PrimaryKey("id", false)]
        public int ID
        {
            get => id;
            set
            {
                id = value;
                OnPropertyChanged(nameof(ID));
            }
        }

        private string? draftKey;
        [Column("draft_key")]
        public string? DraftKey
        {
            get => draftKey;
            set
            {
                draftKey = value;
                OnPropertyChanged(nameof(DraftKey));
            }
        }

        // IDs
        private int firmaID;
        [Column("firma_id")]
        public int FirmaID
        {
            get => firmaID;
            set
            {
                firmaID = value;
                OnPropertyChanged(nameof(FirmaID));
            }
        }

        /// <summary>
        /// Stored as a Guid, while the firm, customer and document links are integers.
        /// </summary>
        private Guid user_id;
        [Column("user_id")]
        public Guid User_Id
        {
            get => user_id;
            set
            {
                user_id = value;
                OnPropertyChanged(nameof(User_Id));
            }
        }

        /// <summary>
        /// The customer and document links are nullable, so a draft need not belong to either.
        /// </summary>
        private int? kundeId;
        [Column("kunde_id")]
        public int? KundeId
        {
            get => kundeId;
            set
            {
                kundeId = value;
                OnPropertyChanged(nameof(KundeId));
            }
        }

        private int? dokumentId;
        [Column("dokument_id")]
        public int? DokumentId
        {
            get => dokumentId;
            set
            {
                dokumentId = value;
                OnPropertyChanged(nameof(DokumentId));
            }
        }

        private string? dokumentArt;
        [Column("dokumentArt")]
        public string? DokumentArt
        {
            get => dokumentArt;
            set
            {
                dokumentArt = value;
                OnPropertyChanged(nameof(DokumentArt));
            }
        }

        // E-Mail Inhalt
        private string? empfaengerTo;
        [Column("empfaengerTo")]
        public string? EmpfaengerTo
        {
            get => empfaengerTo;
            set
            {
                empfaengerTo = value;
                OnPropertyChanged(nameof(EmpfaengerTo));
            }
        }

        private string? empfaengerCc;
        [Column("empfaengerCc")]
        public string? EmpfaengerCc
        {
            get => empfaengerCc;
            set
            {
                empfaengerCc = value;
                OnPropertyChanged(nameof(EmpfaengerCc));
            }
        }

        private string? empfaengerBcc;
        [Column("empfaengerBcc")]
        public string? EmpfaengerBcc
        {
            get => empfaengerBcc;
            set
            {
                empfaengerBcc = value;
                OnPropertyChanged(nameof(EmpfaengerBcc));
            }
        }

        private string? betreff;
        [Column("betreff")]
        public string? Betreff
        {
            get => betreff;
            set
            {
                betreff = value;
                OnPropertyChanged(nameof(Betreff));
            }
        }

        private string? message_html;
        [Column("message_html")]
        public string? MessageHtml
        {
            get => message_html;
            set
            {
                message_html = value;
                OnPropertyChanged(nameof(MessageHtml));
            }
        }

        // Signatur und Anhänge
        private string? signatureType;
        [Column("signatureType")]
        public string? SignatureType
        {
            get => signatureType;
            set
            {
                signatureType = value;
                OnPropertyChanged(nameof(SignatureType));
            }
        }

        /// <summary>
        /// UseSignature and SignatureType are separate columns; the flag is not derived from the
        /// type.
        /// </summary>
        private bool useSignature;
        [Column("useSignature")]
        public bool UseSignature
        {
            get => useSignature;
            set
            {
                useSignature = value;
                OnPropertyChanged(nameof(UseSignature));
            }
        }

        // Entwurfsart (Standard 'new').
        [Column("compose_mode")]
        public string ComposeMode { get; set; } = "new";

        private string? attachmentsJson;
        [Column("attachmentsJson")]
        public string? AttachmentsJson
        {
            get => attachmentsJson;
            set
            {
                attachmentsJson = value;
                OnPropertyChanged(nameof(AttachmentsJson));
            }
        }

        /// <summary>
        /// Computed on every read: a fresh list is deserialized from AttachmentsJson each time, so
        /// changes to the returned list are lost unless the list is assigned back. Blank JSON or a
        /// JSON null gives an empty list, and JsonIgnore keeps this property out of the row.
        /// </summary>
        [JsonIgnore]
        public System.Collections.Generic.List<EmailDraftAttachment> Attachments
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AttachmentsJson))
                    return new System.Collections.Generic.List<EmailDraftAttachment>();
                return JsonConvert.DeserializeObject<System.Collections.Generic.List<EmailDraftAttachment>>(AttachmentsJson) 
                       ?? new System.Collections.Generic.List<EmailDraftAttachment>();
            }
            set
            {
                // Assigning null stores an empty array, so after a set the JSON column always
                // holds an array.
                AttachmentsJson = JsonConvert.SerializeObject(value ?? new System.Collections.Generic.List<EmailDraftAttachment>());
            }
        }

        private DateTime updatedAt;
        [Column("updated_at")]
        public DateTime UpdatedAt
        {
            get => updatedAt;
            set
            {
                updatedAt = value;
                OnPropertyChanged(nameof(UpdatedAt));
            }
        }

        /// <summary>
        /// These bookkeeping and reply columns are auto-properties and raise no PropertyChanged.
        /// </summary>
        [Column("revision")]
        public long Revision { get; set; }

        [Column("is_deleted")]
        public bool IsDeleted { get; set; }

        [Column("konto_id")]
        public int? KontoId { get; set; }

        [Column("reply_message_id")]
        public string? ReplyMessageId { get; set; }

        [Column("reply_references")]
        public string? ReplyReferences { get; set; }

        [Column("reply_original_json")]
        public string? ReplyOriginalJson { get; set; }

        // PropertyChanged Event
        public event PropertyChangedEventHandler? PropertyChanged;

        // OnPropertyChanged Methode
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raising the event when nothing is subscribed does nothing, because of the
            // null-conditional call; being virtual lets derived classes hook in.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        // Normalisierung: nullable Strings werden zu Empty, fehlende Anhänge zu "[]".
        public EmailDraftModel NormalizeForPersistence()
        {
            // Each assignment goes through a setter, so every listed property raises
            // PropertyChanged even if it was already non-null.
            DraftKey = DraftKey ?? string.Empty;
            EmpfaengerTo = EmpfaengerTo ?? string.Empty;
            EmpfaengerCc = EmpfaengerCc ?? string.Empty;
            EmpfaengerBcc = EmpfaengerBcc ?? string.Empty;
            Betreff = Betreff ?? string.Empty;
            MessageHtml = MessageHtml ?? string.Empty;
            SignatureType = SignatureType ?? string.Empty;
            // Whitespace-only JSON is also replaced with "[]", matching the empty list that
            // Attachments returns for it.
            AttachmentsJson = string.IsNullOrWhiteSpace(AttachmentsJson) ? "[]" : AttachmentsJson;
            // Returns the same instance so the call can be chained into a save expression.
            return this;
        }
    }
}
