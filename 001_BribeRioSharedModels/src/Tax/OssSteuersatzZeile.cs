/*
 * Maps one row of the oss_steuersaetze table to a VatRateRule and back. ZuRegel parses the
 * category and rate type text without regard to case. AusRegel writes them as enum names, so a row
 * created by AusRegel reads back to the same members.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax
{
    [Table("oss_steuersaetze")]
    public class OssSteuersatzZeile : BaseModel
    {
        /// <summary>
        /// The false argument keeps id out of inserted values, and AusRegel leaves Id unset.
        /// </summary>
        [PrimaryKey("id", false)]
        public long Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gueltig_ab")]
        public DateTime GueltigAb { get; set; }

        [Column("land")]
        public string Land { get; set; } = string.Empty;

        [Column("vat_kategorie")]
        public string VatKategorie { get; set; } = string.Empty;

        [Column("vat_satzart")]
        public string VatSatzart { get; set; } = string.Empty;

        [Column("satz")]
        public decimal Satz { get; set; }

        [Column("gueltig_bis")]
        public DateTime? GueltigBis { get; set; }

        [Column("quelle")]
        public string Quelle { get; set; } = string.Empty;

        [Column("quelle_version")]
        public string? QuelleVersion { get; set; }

        [Column("geprueft_am")]
        public DateTime? GepruefeAm { get; set; }

        [Column("geprueft_von")]
        public string? GepruefeVon { get; set; }

        [Column("regel_version")]
        public string? RegelVersion { get; set; }

        [Column("erstellt_von")]
        public string? ErstelltVon { get; set; }

        /// <summary>
        /// Text that names no member falls back to the enum's zero value instead of throwing, for
        /// example a misspelled category. A null RegelVersion takes the RuleVersion that a new
        /// VatRateRule starts with.
        /// </summary>
        public VatRateRule ZuRegel() => new()
        {
            Country = Land,
            VatCategory = Enum.TryParse<ProductVatCategory>(VatKategorie, true, out var kategorie) ? kategorie : default,
            RateType = Enum.TryParse<VatRateType>(VatSatzart, true, out var art) ? art : default,
            Rate = Satz,
            EffectiveFrom = GueltigAb,
            EffectiveUntil = GueltigBis,
            Source = Quelle,
            SourceVersion = QuelleVersion,
            ReviewedAt = GepruefeAm,
            ReviewedBy = GepruefeVon,
            RuleVersion = RegelVersion ?? new VatRateRule().RuleVersion,
        };

        /// <summary>
        /// Each column is copied from the rule except FirmaId, which comes from the caller; a null
        /// end date and null review fields stay null.
        /// </summary>
        public static OssSteuersatzZeile AusRegel(VatRateRule regel, int firmaId) => new()
        {
            FirmaId = firmaId,
            Land = regel.Country,
            VatKategorie = regel.VatCategory.ToString(),
            VatSatzart = regel.RateType.ToString(),
            Satz = regel.Rate,
            GueltigAb = regel.EffectiveFrom,
            GueltigBis = regel.EffectiveUntil,
            Quelle = regel.Source,
            QuelleVersion = regel.SourceVersion,
            GepruefeAm = regel.ReviewedAt,
            GepruefeVon = regel.ReviewedBy,
            RegelVersion = regel.RuleVersion,
        };
    }
}
