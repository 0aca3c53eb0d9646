/*
 * Maps a row of the bank_autopilot_ablage table to the Supabase Postgrest client, binding each
 * property to its snake_case column.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Einzelner Ablageplatz des Ordner-Filters in der Supabase-Tabelle `bank_autopilot_ablage`
    /// (firmenbezogen, mit BenutzerId).
    /// </summary>
    [Table("bank_autopilot_ablage")]
    public sealed class BankAutopilotAblageZeile : BaseModel
    {
        /// <summary>
        /// The false flag keeps the id out of insert payloads, so the table assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("benutzer_id")]
        public System.Guid BenutzerId { get; set; }

        [Column("art")]
        public string Art { get; set; } = string.Empty;

        [Column("inhalt")]
        public string Inhalt { get; set; } = string.Empty;

        [Column("version")]
        public long Version { get; set; }

        /// <summary>
        /// Left out of insert and update payloads, so its value only arrives when the row is read
        /// back.
        /// </summary>
        [Column("geaendert_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
        public System.DateTime GeaendertAm { get; set; }

        [Column("geaendert_von")]
        public string? GeaendertVon { get; set; }
    }
}
