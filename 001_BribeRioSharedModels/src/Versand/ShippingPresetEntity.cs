/*
 * Maps one named shipping preset of a company, with its service name, price and default flag, to
 * the shipping_presets table; unlike the VersandBaseModel types it raises no change notifications.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipping_presets")]
    public class ShippingPresetEntity : BaseModel
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, so the key is never empty in memory.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("name")]
        public string Name { get; set; } = "";

        [Column("shipping_service")]
        public string ShippingService { get; set; } = "";

        [Column("price")]
        public double Price { get; set; }

        [Column("is_default")]
        public bool IsDefault { get; set; }

        [Column("erstelldatum")] public DateTime? Erstelldatum { get; set; }
        [Column("aenderungsdatum")] public DateTime? Aenderungsdatum { get; set; }
    }
}
