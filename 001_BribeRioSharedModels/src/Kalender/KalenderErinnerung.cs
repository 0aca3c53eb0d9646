/*
 * Maps a reminder for calendar appointment TerminId in table Kalender_Erinnerungen: the minutes
 * before start, the method, the snooze end and the firing time, per user and firma.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Erinnerungen")]
    public class KalenderErinnerung : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// Nullable firing time; null means no firing has been recorded.
        /// </summary>
        [Column("ausgeloest_am")]
        public DateTime? AusgeloestAm { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("methode")]
        public int Methode { get; set; }

        [Column("minuten_vorher")]
        public int MinutenVorher { get; set; }

        /// <summary>
        /// Nullable: null means no snooze is set.
        /// </summary>
        [Column("snooze_bis")]
        public DateTime? SnoozeBis { get; set; }

        [Column("termin_id")]
        public int TerminId { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }
    }
}
