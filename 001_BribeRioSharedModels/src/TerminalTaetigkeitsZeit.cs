/*
 * Maps a row of MV_TerminalTaetigkeitsZeiten: a time entry of one employee with a Buchungsart, a
 * start time and an optional end. It also carries optional links through ReparaturId and
 * SammelSessionId.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_TerminalTaetigkeitsZeiten")]
    public class TerminalTaetigkeitsZeit : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("bezeichnung")]
        public string? Bezeichnung { get; set; }

        [Column("buchungsart")]
        public TerminalTaetigkeitsArt Buchungsart { get; set; }

        /// <summary>
        /// Nullable, unlike Start, so a row can exist with only its start recorded.
        /// </summary>
        [Column("ende_zeit")]
        public DateTime? Ende { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get; set; }

        [Column("mitarbeiter_name")]
        public string? MitarbeiterName { get; set; }

        [Column("notiz")]
        public string? Notiz { get; set; }

        /// <summary>
        /// Both links are nullable ints, so a row may refer to neither of them.
        /// </summary>
        [Column("reparatur_id")]
        public int? ReparaturId { get; set; }

        [Column("sammel_session_id")]
        public int? SammelSessionId { get; set; }

        [Column("start_zeit")]
        public DateTime Start { get; set; }

        [Column("start_request_id")]
        public Guid StartRequestId { get; set; }

        [Column("vorgang_code")]
        public string? VorgangCode { get; set; }
    }
}
