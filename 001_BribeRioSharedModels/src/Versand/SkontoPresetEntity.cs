/*
 * Maps one named cash-discount preset of a company, a percentage and a number of days, to the
 * skonto_presets table as plain properties.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("skonto_presets")]
    public class SkontoPresetEntity : BaseModel
    {
        [PrimaryKey("id", false)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Stored unchecked; nothing here limits the percentage or requires Days to be above zero.
        /// </summary>
        [Column("percent")]
        public decimal Percent { get; set; }

        [Column("days")]
        public int Days { get; set; }

        [Column("is_default")]
        public bool IsDefault { get; set; }

        [Column("erstelldatum")] public DateTime? Erstelldatum { get; set; }
        [Column("aenderungsdatum")] public DateTime? Aenderungsdatum { get; set; }
    }
}
