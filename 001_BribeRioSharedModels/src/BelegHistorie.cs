/*
 * Maps one row of the beleg_historie table through Supabase Postgrest attributes. Each row records
 * a single event on a document, identified by company, document type and document number. A change
 * is described by the affected field with its old and new value as strings, plus an optional
 * remark, reason, user id, user name and source. String columns start as empty strings rather than
 * null.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using System;
using Supabase.Postgrest.Models;


namespace BribeRio.SharedModels
{
    [Table("beleg_historie")]
    public class BelegHistorie : BaseModel
    {
        [PrimaryKey("id")]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("beleg_typ")]
        public string BelegTyp { get; set; } = "";

        [Column("beleg_nummer")]
        public string BelegNummer { get; set; } = "";

        [Column("ereignis")]
        public BelegHistorieEreignis Ereignis { get; set; }

        [Column("feld")]
        public string Feld { get; set; } = "";

        [Column("alter_wert")]
        public string AlterWert { get; set; } = "";

        [Column("neuer_wert")]
        public string NeuerWert { get; set; } = "";

        [Column("bemerkung")]
        public string Bemerkung { get; set; } = "";

        [Column("grund")]
        public AuftragStornoGrund? Grund { get; set; }

        [Column("benutzer_id")]
        public Guid? BenutzerId { get; set; }

        [Column("benutzer_name")]
        public string BenutzerName { get; set; } = "";

        [Column("quelle")]
        public string Quelle { get; set; } = "";

        /// <summary>
        /// Set when the object is constructed, so a row built now and inserted later carries its
        /// construction time unless this is overwritten.
        /// </summary>
        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;
    }

}
