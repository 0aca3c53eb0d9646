/*
 * Maps one row of the skonto_presets table through the Supabase Postgrest attributes; each preset
 * pairs a Percent with a number of Days, and both are zero until set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand;

[Table("skonto_presets")]
public class SkontoPresetEntity : BaseModel
{
    [PrimaryKey("id", false)] public Guid Id { get; set; } = Guid.NewGuid();
    [Column("firma_id")] public int FirmaId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Stored as decimal rather than double, so a value such as 2.5 keeps its exact decimal digits.
    /// </summary>
    [Column("percent")] public decimal Percent { get; set; } = 0.0m;
    [Column("days")] public int Days { get; set; } = 0;
    [Column("is_default")] public bool IsDefault { get; set; } = false;
    [Column("erstelldatum")] public DateTime? Erstelldatum { get; set; }
    [Column("aenderungsdatum")] public DateTime? Aenderungsdatum { get; set; }
}
