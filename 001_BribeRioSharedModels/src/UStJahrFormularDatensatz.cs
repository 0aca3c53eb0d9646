/*
 * Maps one row of the Postgrest table for the yearly USt form to a Supabase BaseModel, with
 * attributes binding each property to its column.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Eine Zeile in Tabelle <c>ust_jahr_formularstand</c>: USt-Jahresformular
    /// je Mandant und Kalenderjahr, Formularstand als JSON.
    /// </summary>
    [Table("ust_jahr_formularstand")]
    public sealed class UStJahrFormularDatensatz : BaseModel
    {
        /// <summary>
        /// Marks id as the key by which the Postgrest client identifies this row.
        /// </summary>
        [PrimaryKey("id")]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("jahr")]
        public int Jahr { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        /// <summary>
        /// The property name differs from its column: SpeicherVersion reads and writes the column
        /// "version".
        /// </summary>
        [Column("version")]
        public int SpeicherVersion { get; set; }

        /// <summary>
        /// Both timestamps default to UTC at object construction, not in the database, so a new
        /// instance carries its creation time unless overwritten.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; } = DateTime.UtcNow;

        /// <summary>USt-Jahresformular als JSON.</summary>
        [Column("formular_stand_json")]
        public string FormularStandJson { get; set; } = "";
    }
}
