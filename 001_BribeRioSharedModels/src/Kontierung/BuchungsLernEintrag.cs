/*
 * Stores one confirmed account assignment as a learning entry in table kontierung_lern_eintrag. It
 * holds the receipt and line, net and gross amounts, VAT rate, booking text, ledger and offset
 * accounts, tax key, cost centers and cost unit. It also keeps normalized and hashed forms of the
 * partner name, the position text and the IBAN.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kontierung
{
    [Table("kontierung_lern_eintrag")]
    public class BuchungsLernEintrag : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("beleg_id")]
        public int BelegId { get; set; }

        [Column("bestaetigt_am")]
        public DateTime BestaetigtAm { get; set; }

        [Column("brutto")]
        public decimal Brutto { get; set; }

        [Column("buchungstext")]
        public string Buchungstext { get; set; } = string.Empty;

        /// <summary>
        /// Nullable: an entry not tied to a single line keeps null.
        /// </summary>
        [Column("entry_line_id")]
        public int? EntryLineId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gegenkonto")]
        public string Gegenkonto { get; set; } = string.Empty;

        /// <summary>
        /// Only a hash of the IBAN is stored, not the IBAN itself.
        /// </summary>
        [Column("iban_hash")]
        public string IbanHash { get; set; } = string.Empty;

        [Column("ist_importiert")]
        public bool IstImportiert { get; set; }

        [Column("kostenstelle1")]
        public string Kostenstelle1 { get; set; } = string.Empty;

        [Column("kostenstelle2")]
        public string Kostenstelle2 { get; set; } = string.Empty;

        [Column("kostentraeger")]
        public string Kostentraeger { get; set; } = string.Empty;

        [Column("netto")]
        public decimal Netto { get; set; }

        [Column("partner_name_normalized")]
        public string PartnerNameNormalized { get; set; } = string.Empty;

        /// <summary>
        /// The position text is kept both normalized and as a hash; matching by hash needs the same
        /// normalization and hash function on both sides.
        /// </summary>
        [Column("position_text_hash")]
        public string PositionTextHash { get; set; } = string.Empty;

        [Column("position_text_normalized")]
        public string PositionTextNormalized { get; set; } = string.Empty;

        /// <summary>
        /// The source of the assignment at release time, stored as text.
        /// </summary>
        [Column("quelle_bei_freigabe")]
        public string QuelleBeiFreigabe { get; set; } = string.Empty;

        [Column("sachkonto")]
        public string Sachkonto { get; set; } = string.Empty;

        [Column("semantische_kategorie")]
        public string SemantischeKategorie { get; set; } = string.Empty;

        [Column("steuerschluessel")]
        public string Steuerschluessel { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid UserId { get; set; }

        [Column("ust_prozent")]
        public decimal UstProzent { get; set; }
    }
}
