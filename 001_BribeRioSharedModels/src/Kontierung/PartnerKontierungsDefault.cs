/*
 * Maps a row of kontierung_partner_default: default accounts, cost centres, cost unit and tax key
 * stored per firma and user for a business partner. The partner is identified by a normalized name
 * and an IBAN hash, and the row also holds a use count and a base confidence. The class only
 * carries these columns; nothing here matches partners or updates the count.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kontierung
{
    [Table("kontierung_partner_default")]
    public class PartnerKontierungsDefault : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("confidence_basis")]
        public decimal ConfidenceBasis { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gegenkonto")]
        public string Gegenkonto { get; set; } = string.Empty;

        /// <summary>
        /// Only a hash string of the IBAN is a column of this class.
        /// </summary>
        [Column("iban_hash")]
        public string IbanHash { get; set; } = string.Empty;

        [Column("kostenstelle1")]
        public string Kostenstelle1 { get; set; } = string.Empty;

        [Column("kostenstelle2")]
        public string Kostenstelle2 { get; set; } = string.Empty;

        [Column("kostentraeger")]
        public string Kostentraeger { get; set; } = string.Empty;

        [Column("partner_name_normalized")]
        public string PartnerNameNormalized { get; set; } = string.Empty;

        [Column("sachkonto")]
        public string Sachkonto { get; set; } = string.Empty;

        [Column("steuerschluessel")]
        public string Steuerschluessel { get; set; } = string.Empty;

        [Column("updated_at")]
        public DateTime UpdatedAt { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        /// <summary>
        /// A plain int column; no code here increments it.
        /// </summary>
        [Column("verwendungen")]
        public int Verwendungen { get; set; }
    }
}
