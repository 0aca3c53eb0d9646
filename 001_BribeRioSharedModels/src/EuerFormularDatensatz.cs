/*
 * Stores one saved form state in table euer_formularstand for a firma and user: the year, the
 * period from Von to Bis, the form content as JSON, a storage version, and the creation and change
 * times.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("euer_formularstand")]
    public class EuerFormularDatensatz : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("bis")]
        public DateTime Bis { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// The whole form content is held as one JSON string; it defaults to empty.
        /// </summary>
        [Column("formular_stand_json")]
        public string FormularStandJson { get; set; } = string.Empty;

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("jahr")]
        public int Jahr { get; set; }

        [Column("speicher_version")]
        public int SpeicherVersion { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        [Column("von")]
        public DateTime Von { get; set; }
    }
}
