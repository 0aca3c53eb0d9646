using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Archive
{
    [Table("ArchiveDocuments")]
    public class ArchiveDocument : BaseModel
    {
        /// <summary>
        /// The Guid key is left out of inserts, so the database must generate it.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("folder_path")]
        public string FolderPath { get; set; } = string.Empty;

        [Column("file_name")]
        public string FileName { get; set; } = string.Empty;

        [Column("category")]
        public string? Category { get; set; }

        [Column("uploaded_by")]
        public string? UploadedBy { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue, not null.
        /// </summary>
        [Column("uploaded_at")]
        public DateTime UploadedAt { get; set; }
    }
}
