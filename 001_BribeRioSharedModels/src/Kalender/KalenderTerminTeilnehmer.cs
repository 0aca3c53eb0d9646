/*
 * Maps one participant of a calendar appointment in table Kalender_Termin_Teilnehmer: the user,
 * the appointment TerminId and their TeilnehmerStatus.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Termin_Teilnehmer")]
    public class KalenderTerminTeilnehmer : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        /// <summary>
        /// Stored through the TeilnehmerStatus enum rather than as a raw int.
        /// </summary>
        [Column("status")]
        public TeilnehmerStatus Status { get; set; }

        [Column("termin_id")]
        public int TerminId { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
