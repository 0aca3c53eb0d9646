/*
 * Maps one row of the datev_profil table through the Supabase Postgrest attributes, holding the
 * settings of one company by FirmaId; the class has no logic of its own.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Buchhaltung
{
    [Table("datev_profil")]
    public class DatevProfil : BaseModel
    {
        /// <summary>
        /// The false argument keeps Id out of inserted values, so the database fills it on insert.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("berater_nr")]
        public string? BeraterNr { get; set; }

        [Column("datei_encoding")]
        public string? DateiEncoding { get; set; }

        [Column("diktatkuerzel")]
        public string? Diktatkuerzel { get; set; }

        [Column("festschreibung")]
        public bool Festschreibung { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// Non-nullable, so a new object holds DateTime.MinValue until it is set.
        /// </summary>
        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; }

        [Column("geaendert_von")]
        public string GeaendertVon { get; set; } = string.Empty;

        [Column("herkunft_kennzeichen")]
        public string? HerkunftKennzeichen { get; set; }

        [Column("mandant_nr")]
        public string? MandantNr { get; set; }

        [Column("sachkontonummernlaenge")]
        public byte Sachkontonummernlaenge { get; set; }

        [Column("waehrung")]
        public string? Waehrung { get; set; }

        /// <summary>
        /// Month and day are bytes, so the model accepts any value from 0 to 255; nothing in this
        /// class checks a calendar range.
        /// </summary>
        [Column("wj_beginn_monat")]
        public byte WjBeginnMonat { get; set; }

        [Column("wj_beginn_tag")]
        public byte WjBeginnTag { get; set; }
    }
}
