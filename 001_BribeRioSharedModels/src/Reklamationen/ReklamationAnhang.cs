/*
 * Maps one row of the Supabase table reklamation_anhang, a file attached to a complaint. It
 * records the original and stored file names, content type, size in bytes and who added it when.
 * The primary key attribute passes false, so the id is not sent on insert and is assigned by the
 * database. HinzugefuegtAmUtc defaults to the UTC time the object is built.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Reklamationen
{
    [Table("reklamation_anhang")]
    public class ReklamationAnhang : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("reklamation_id")]
        public int ReklamationId { get; set; }

        [Column("kontakt_id")]
        public int? KontaktId { get; set; }

        [Column("original_dateiname")]
        public string OriginalDateiname { get; set; } = "";

        [Column("speicher_name")]
        public string SpeicherName { get; set; } = "";

        [Column("content_type")]
        public string ContentType { get; set; } = "";

        [Column("dateigroesse_bytes")]
        public long DateigroesseBytes { get; set; }

        [Column("hinzugefuegt_am_utc")]
        public DateTime HinzugefuegtAmUtc { get; set; } = DateTime.UtcNow;

        [Column("hinzugefuegt_von_mitarbeiter_id")]
        public int? HinzugefuegtVonMitarbeiterId { get; set; }

        /// <summary>
        /// True whenever KontaktId is set, tying the attachment to a contact record. JsonIgnore
        /// keeps this computed flag out of the serialized row.
        /// </summary>
        [JsonIgnore]
        public bool GehoertZuKontakt => KontaktId.HasValue;
    }
}
