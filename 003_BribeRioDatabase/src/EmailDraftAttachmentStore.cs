/*
 * Moves email draft attachments between files on disk and content embedded in the draft.
 * CaptureAsync reads each attachment file and stores its bytes as base64, with a SHA-256 hex hash
 * and a size. RestoreAsync checks that embedded content against its hash and writes it back to a
 * per-company, per-draft cache folder, then points FilePath at that copy. Both methods work on the
 * draft's own attachment list. A file that can't be read, written or decoded marks its attachment
 * as missing instead of throwing.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Verteilung;
using System.Security.Cryptography;

namespace BribeRio.Database
{
    public sealed class EmailDraftAttachmentStore
    {
        private readonly string root;
        /// <summary>
        /// If no cache root is given, restored files go under the local app data folder in
        /// BribeRio/EmailDraftAttachments.
        /// </summary>
        public EmailDraftAttachmentStore(string? cacheRoot = null) => root = cacheRoot ?? Path.Combine(AppDatenOrte.LocalAppData, "BribeRio", "EmailDraftAttachments");

        public async Task CaptureAsync(EmailDraftModel draft)
        {
            List<EmailDraftAttachment> attachments = draft.Attachments;
            foreach (EmailDraftAttachment attachment in attachments)
            {
                if (attachment == null) continue;
                try
                {
                    // Entries already flagged missing are skipped and not read again, so they keep
                    // no embedded content.
                    if (attachment.IsMissing) continue;
                    byte[] bytes = await File.ReadAllBytesAsync(attachment.FilePath);
                    attachment.ContentBase64 = Convert.ToBase64String(bytes);
                    attachment.Sha256 = Convert.ToHexString(SHA256.HashData(bytes));
                    attachment.FileSizeInBytes = bytes.LongLength;
                    attachment.IsMissing = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { attachment.IsMissing = true; }
            }
            draft.Attachments = attachments;
        }

        public async Task<List<EmailDraftAttachment>> RestoreAsync(EmailDraftModel draft)
        {
            List<EmailDraftAttachment> attachments = draft.Attachments;
            foreach (EmailDraftAttachment attachment in attachments)
            {
                if (attachment == null) continue;
                // Without embedded content, the attachment stays missing if it already was.
                // Otherwise it becomes missing only when its original path is blank or no longer
                // exists.
                if (attachment.ContentBase64 == null) { attachment.IsMissing = attachment.IsMissing || string.IsNullOrWhiteSpace(attachment.FilePath) || !File.Exists(attachment.FilePath); continue; }
                try
                {
                    byte[] bytes = Convert.FromBase64String(attachment.ContentBase64);
                    string hash = Convert.ToHexString(SHA256.HashData(bytes));
                    // A hash mismatch, including a null stored hash, marks the attachment as
                    // missing and skips writing.
                    if (!string.Equals(hash, attachment.Sha256, StringComparison.OrdinalIgnoreCase)) { attachment.IsMissing = true; continue; }
                    string draftFolder = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(draft.DraftKey ?? "")));
                    // The folder path is root / FirmaID / hex SHA-256 of DraftKey (empty if null)
                    // / content hash. The same content in the same draft therefore lands in one
                    // folder.
                    string folder = Path.Combine(root, draft.FirmaID.ToString(System.Globalization.CultureInfo.InvariantCulture), draftFolder, hash); Directory.CreateDirectory(folder);
                    // For example, FileName "docs/report.pdf" gives "report.pdf". An empty name or
                    // one with invalid characters falls back to "attachment.bin".
                    string fileName = Path.GetFileName(attachment.FileName ?? attachment.FilePath); if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) fileName = "attachment.bin";
                    string path = Path.Combine(folder, fileName), temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                    // The bytes are written to a uniquely named .tmp file and then moved over the
                    // target, so the final path never holds a half-written file. The finally block
                    // removes the temp file if the move didn't happen.
                    try { await File.WriteAllBytesAsync(temporary, bytes); File.Move(temporary, path, true); }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    attachment.FilePath = path; attachment.FileSizeInBytes = bytes.LongLength; attachment.IsMissing = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException) { attachment.IsMissing = true; }
            }
            return attachments;
        }
    }
}
