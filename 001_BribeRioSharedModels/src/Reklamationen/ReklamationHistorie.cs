/*
 * Row of reklamation_historie, one audit entry for a complaint. It records which object, by type
 * and id, an event touched, and for field changes the field name with old and new values. It also
 * holds a reason, the author and the time.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Reklamationen
{
    [Table("reklamation_historie")]
    public class ReklamationHistorie : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("reklamation_id")]
        public int ReklamationId { get; set; }

        [Column("objekt_typ")]
        public ReklamationHistorieObjektTyp ObjektTyp { get; set; }

        [Column("objekt_id")]
        public int ObjektId { get; set; }

        [Column("ereignis")]
        public ReklamationHistorieEreignis Ereignis { get; set; }

        [Column("feld")]
        public string Feld { get; set; } = "";

        /// <summary>
        /// Old and new values are stored as text whatever the field's type and default to empty
        /// rather than null, so typed values must be turned into strings before writing.
        /// </summary>
        [Column("alter_wert")]
        public string AlterWert { get; set; } = "";

        [Column("neuer_wert")]
        public string NeuerWert { get; set; } = "";

        [Column("begruendung")]
        public string Begruendung { get; set; } = "";

        /// <summary>
        /// Optional; null when the entry carries no request id.
        /// </summary>
        [Column("request_id")]
        public Guid? RequestId { get; set; }

        [Column("erstellt_von_mitarbeiter_id")]
        public int? ErstelltVonMitarbeiterId { get; set; }

        [Column("erstellt_von_name")]
        public string ErstelltVonName { get; set; } = "";

        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;
    }
}
