/*
 * Maps one timed event of a repair in MV_ReparaturZeitEreignisse. It records the event type, the
 * moment it happened and, optionally, the employee and a note. Zeitpunkt holds the event's own
 * time, while ErstelltAm holds when the row was created.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturZeitEreignisse")]
    public class ReparaturZeitEreignis : BaseModel
    {
        /// <summary>
        /// Nullable; set only for events tied to a scrap request.
        /// </summary>
        [Column("ausschuss_request_id")]
        public Guid? AusschussRequestId { get; set; }

        [Column("ereignis")]
        public ReparaturZeitEreignisTyp Ereignis { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        /// <summary>
        /// Employee id and name are both nullable and stored side by side.
        /// </summary>
        [Column("mitarbeiter_id")]
        public int? MitarbeiterId { get; set; }

        [Column("mitarbeiter_name")]
        public string? MitarbeiterName { get; set; }

        [Column("notiz")]
        public string? Notiz { get; set; }

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }

        [Column("zeitpunkt")]
        public DateTime Zeitpunkt { get; set; }
    }
}
