using System;

using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// Eine Rabattstaffel-Musterkurve: eine wiederverwendbare Zeile der
    /// Staffelwert-Tabelle, auf die eine Regel verweisen kann.
    /// Der Name identifiziert die Staffel (z. B. "Standardstaffel",
    /// "VIP-Treppe"), die Einheit sagt, in welchem Haftungsschritt-Maß der
    /// Rabattsatz gilt, und <see cref="StufenJson"/> enthält die
    /// eigentlichen Stufen (<see cref="ZollTarifierung.RegelFilterService.RabattStaffelStufe"/>
    /// als JSON-Array, dieselbe Gestalt wie die alte Copy-Paste-Staffel).
    /// </summary>
    [Table("rabatt_staffeln")]
    public class RabattStaffelEntity : BaseModel
    {
        /// <summary>
        /// The Id is a Guid generated in code when the object is created, not a number counted up
        /// by the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("name")]
        public string Name { get; set; } = "";

        [Column("einheit")]
        public string Einheit { get; set; } = "";

        /// <summary>
        /// Defaults to an empty JSON array, so a new tier table without steps still holds parseable
        /// JSON rather than an empty string.
        /// </summary>
        [Column("stufen_json")]
        public string StufenJson { get; set; } = "[]";

        /// <summary>
        /// A new tier table counts as active until this flag is cleared.
        /// </summary>
        [Column("ist_aktiv")]
        public bool IstAktiv { get; set; } = true;

        [Column("erstelldatum")]
        public DateTime? Erstelldatum { get; set; }

        [Column("aenderungsdatum")]
        public DateTime? Aenderungsdatum { get; set; }
    }
}
