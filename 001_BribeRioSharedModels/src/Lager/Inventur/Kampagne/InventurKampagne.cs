using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// inventur_kampagnen – die Gesamtaufnahme zum Stichtag.
    ///
    /// Eine Kampagne traegt den Aufnahmetyp und den Stichtag. Der Stichtag legt
    /// fest, wann die Bestandsabfrage gestellt wird. Kampagnen dienen der
    /// Stichtagsjahr-Auswertung.
    /// </summary>
    [Table("inventur_kampagnen")]
    public sealed class InventurKampagne : BaseModel
    {
        /// <summary>
        /// The false flag means the id is not sent on insert, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// Stored as an integer; the typed property below casts without range checking, so an
        /// unknown stored value yields an undefined enum member rather than an error.
        /// </summary>
        [Column("inventur_typ")]
        public int InventurTypInt { get; set; }

        /// <summary>
        /// JsonIgnore keeps the typed view out of the serialized row so only the integer column is
        /// written.
        /// </summary>
        [JsonIgnore]
        public InventurTyp InventurTyp { get => (InventurTyp)InventurTypInt; set => InventurTypInt = (int)value; }

        /// <summary>
        /// Stichtag der Kampagne - steuert, wann die Bestandsabfrage gestellt wird
        /// (vom System vorgeschlagen, vom Inventurverantwortlichen waehlbar). Das
        /// Jahr der Kampagne ist dessen Jahr; eine frueher verwendete
        /// Qualifikationsjahr-Spalte wird nicht mehr verwendet.
        /// </summary>
        [Column("stichtag")]
        public DateTime Stichtag { get; set; }

        /// <summary>
        /// Same pattern as the type: only the integer is persisted, and the summary code compares
        /// the cast value against Storniert.
        /// </summary>
        [Column("status")]
        public int StatusInt { get; set; }

        [JsonIgnore]
        public InventurKampagneStatus Status { get => (InventurKampagneStatus)StatusInt; set => StatusInt = (int)value; }

        [Column("verantwortlich_von")]
        public Guid? VerantwortlichVon { get; set; }

        [Column("angelegt_am")]
        public DateTime AngelegtAm { get; set; }

        [Column("angelegt_von")]
        public Guid? AngelegtVon { get; set; }

        [Column("abgeschlossen_am")]
        public DateTime? AbgeschlossenAm { get; set; }

        [Column("abgeschlossen_von")]
        public Guid? AbgeschlossenVon { get; set; }

        /// <summary>Jahr der Kampagne – ausschließlich das Jahr des Stichtags.</summary>
        [JsonIgnore]
        public int Jahr => Stichtag.Year;

        /// <summary>
        /// Text columns default to empty so reads and comparisons never meet null on a freshly
        /// created record.
        /// </summary>
        [Column("bezeichnung")]
        public string Bezeichnung { get; set; } = "";

        /// <summary>
        /// Standard blind, also ohne Sollbestand im Zählbeleg; vom System als
        /// Standard vorgeschlagen, in der Kampagnenanlage waehlbar.
        /// </summary>
        [Column("blindzaehlung")]
        public bool Blindzaehlung { get; set; } = true;

        // --- denormalisierte Anzeigenamen (auth.users.id ist UUID) ---
        [Column("verantwortlich_von_name")]
        public string VerantwortlichVonName { get; set; } = "";
        /// <summary>
        /// Display names are copied in alongside the ids and are not kept in step with later
        /// renames.
        /// </summary>
        [Column("angelegt_von_name")]
        public string AngelegtVonName { get; set; } = "";
        [Column("abgeschlossen_von_name")]
        public string AbgeschlossenVonName { get; set; } = "";

        /// <summary>
        /// Kopie is shallow, but every field here is a value type or an immutable string, so the
        /// snapshot shares no mutable state.
        /// </summary>
        [Column("bemerkung")]
        public string Bemerkung { get; set; } = "";

        /// <summary>Shallow-Kopie für Undo-Snapshots.</summary>
        public InventurKampagne Kopie() => (InventurKampagne)MemberwiseClone();
    }
}
