using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Archive
{
    [Table("ArchiveFolders")]
    public class ArchiveFolder : BaseModel
    {
        /// <summary>
        /// false keeps id out of inserts.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// Both paths start as empty strings, never null, on a new object.
        /// </summary>
        [Column("parent_path")]
        public string ParentPath { get; set; } = string.Empty;

        [Column("path")]
        public string Path { get; set; } = string.Empty;

        [Column("name")]
        public string Name { get; set; } = string.Empty;

        [Column("is_pinned")]
        public bool IsPinned { get; set; }
    }
}
