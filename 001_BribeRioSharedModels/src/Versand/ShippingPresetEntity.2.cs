/*
 * Maps one row of the shipping_presets table through the Supabase Postgrest attributes, so each
 * property reads and writes the column named in its attribute.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand;

[Table("shipping_presets")]
public class ShippingPresetEntity : BaseModel
{
    /// <summary>
    /// Each new instance gets a fresh random Guid, so unsaved presets already carry distinct ids.
    /// </summary>
    [PrimaryKey("id", false)] public Guid Id { get; set; } = Guid.NewGuid();
    [Column("firma_id")] public int FirmaId { get; set; }
    [Column("name")] public string Name { get; set; } = "";
    [Column("shipping_service")] public string ShippingService { get; set; } = "";
    [Column("price")] public double Price { get; set; } = 0.0;
    [Column("is_default")] public bool IsDefault { get; set; } = false;
    [Column("erstelldatum")] public DateTime? Erstelldatum { get; set; }
    [Column("aenderungsdatum")] public DateTime? Aenderungsdatum { get; set; }
}
