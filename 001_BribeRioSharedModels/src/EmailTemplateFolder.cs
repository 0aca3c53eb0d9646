/*
 * Maps a named folder of email templates for a firma.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailTemplateFolders")]
    public class EmailTemplateFolder : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int ID { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("name")]
        public string? Name { get; set; }

        /// <summary>
        /// Stored as a string, so a plain text sort puts "10" before "2".
        /// </summary>
        [Column("sort_order")]
        public string SortOrder { get; set; } = string.Empty;
    }
}
