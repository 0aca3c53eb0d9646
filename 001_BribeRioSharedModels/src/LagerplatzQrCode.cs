using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// GenerateCode takes the first 12 hex digits of a random GUID, which gives 16^12 (about 2.8 ×
    /// 10^14) possible codes. Nothing here enforces uniqueness.
    /// </summary>
    [Table("lagerplatz_qrcodes")]
    public class LagerplatzQrCode : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("bemerkung")]
        public string Bemerkung { get; set; } = string.Empty;

        [Column("code")]
        public string Code { get; set; } = string.Empty;

        [Column("druck_datum")]
        public DateTime? DruckDatum { get; set; }

        [Column("erstelldatum")]
        public DateTime Erstelldatum { get; set; }

        [Column("erstellt_von")]
        public Guid ErstelltVon { get; set; }

        /// <summary>
        /// EtikettenFormat uses the enum type itself as the column type, not an int with a cast
        /// wrapper.
        /// </summary>
        [Column("etiketten_format")]
        public EtikettenFormat EtikettenFormat { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// IstZugeordnet looks only at LagerortId. ZuordnungDatum and Status are not consulted, so
        /// they can disagree with it.
        /// </summary>
        [JsonIgnore]
        public bool IstZugeordnet => LagerortId.HasValue;

        [Column("lagerort_id")]
        public int? LagerortId { get; set; }

        /// <summary>
        /// The stored int is cast to QrCodeStatus without a range check.
        /// </summary>
        [Column("status")]
        public int StatusInt { get; set; }

        [JsonIgnore]
        public QrCodeStatus Status { get => (QrCodeStatus)StatusInt; set => StatusInt = (int)value; }

        [Column("zuordnung_datum")]
        public DateTime? ZuordnungDatum { get; set; }

        /// <summary>Ein neuer, zufälliger Etikettencode aus zwölf Zeichen (Ziffern und Großbuchstaben A–F).</summary>
        public static string GenerateCode() => Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    }
}
