/*
 * Row of reklamation_kontakt recording one contact event for a complaint: channel, direction,
 * time, contact person, subject and content. It can also hold a promise made during the contact,
 * with an optional deadline and a fulfilled flag. Creation and change timestamps both default to
 * the UTC time the object is built, and the id is assigned by the database on insert.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Reklamationen
{
    [Table("reklamation_kontakt")]
    public class ReklamationKontakt : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("reklamation_id")]
        public int ReklamationId { get; set; }

        [Column("kanal")]
        public FallKontaktKanal Kanal { get; set; }

        [Column("richtung")]
        public FallKontaktRichtung Richtung { get; set; }

        [Column("kontakt_am_utc")]
        public DateTime KontaktAmUtc { get; set; } = DateTime.UtcNow;

        [Column("ansprechpartner_name")]
        public string AnsprechpartnerName { get; set; } = "";

        [Column("lieferant_kontakt_id")]
        public int? LieferantKontaktId { get; set; }

        [Column("betreff")]
        public string Betreff { get; set; } = "";

        [Column("inhalt")]
        public string Inhalt { get; set; } = "";

        [Column("zusage")]
        public string Zusage { get; set; } = "";

        /// <summary>
        /// Optional deadline for the promise; HatOffeneZusage does not look at it, so an overdue
        /// promise is still just open.
        /// </summary>
        [Column("zusage_bis_utc")]
        public DateTime? ZusageBisUtc { get; set; }

        [Column("zusage_erfuellt")]
        public bool ZusageErfuellt { get; set; }

        [Column("email_id")]
        public int? EmailId { get; set; }

        [Column("erstellt_von_mitarbeiter_id")]
        public int? ErstelltVonMitarbeiterId { get; set; }

        [Column("erstellt_von_name")]
        public string ErstelltVonName { get; set; } = "";

        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

        [Column("request_id")]
        public Guid? RequestId { get; set; }

        /// <summary>
        /// A promise is open only when Zusage has non-blank text and ZusageErfuellt is false. A
        /// deadline alone or whitespace-only text does not count, so Zusage " " gives false.
        /// JsonIgnore keeps this flag out of the serialized row.
        /// </summary>
        [JsonIgnore]
        public bool HatOffeneZusage => !string.IsNullOrWhiteSpace(Zusage) && !ZusageErfuellt;
    }
}
