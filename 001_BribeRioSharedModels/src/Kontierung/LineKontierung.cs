/*
 * Maps one row of eingangbuch_line_kontierung: the account assignment of one line of a document,
 * identified by BelegId and Position. A row carries amounts, accounts, cost centres, a cost unit,
 * a semantic category, a confidence, a source and a reason text. Confirmation is recorded as a
 * flag, a time and a user. The class only carries data, and no member checks the amounts against
 * each other.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;

namespace BribeRio.SharedModels.Kontierung
{
    [Table("eingangbuch_line_kontierung")]
    public class LineKontierung : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("begruendung")]
        public string Begruendung { get; set; } = string.Empty;

        [Column("beleg_id")]
        public int BelegId { get; set; }

        /// <summary>
        /// BestaetigtAm and BestaetigtVonUserId are nullable while IstBestaetigt is a plain bool;
        /// nothing in this class keeps the three consistent.
        /// </summary>
        [Column("bestaetigt_am")]
        public DateTime? BestaetigtAm { get; set; }

        [Column("bestaetigt_von_user_id")]
        public Guid? BestaetigtVonUserId { get; set; }

        /// <summary>
        /// Brutto, Netto and Ust are independent decimal columns; no member here derives one from
        /// the others.
        /// </summary>
        [Column("brutto")]
        public decimal Brutto { get; set; }

        [Column("confidence")]
        public decimal Confidence { get; set; }

        [Column("created_at")]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Nullable, so an assignment can exist without a linked entry line.
        /// </summary>
        [Column("entry_line_id")]
        public int? EntryLineId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gegenkonto")]
        public string Gegenkonto { get; set; } = string.Empty;

        [Column("ist_bestaetigt")]
        public bool IstBestaetigt { get; set; }

        [Column("kostenstelle1")]
        public string Kostenstelle1 { get; set; } = string.Empty;

        [Column("kostenstelle2")]
        public string Kostenstelle2 { get; set; } = string.Empty;

        [Column("kostentraeger")]
        public string Kostentraeger { get; set; } = string.Empty;

        [Column("netto")]
        public decimal Netto { get; set; }

        [Column("position")]
        public int Position { get; set; }

        /// <summary>
        /// Quelle is the only nullable string in this class; every other string defaults to empty.
        /// </summary>
        [Column("quelle")]
        public string? Quelle { get; set; }

        [Column("sachkonto")]
        public string Sachkonto { get; set; } = string.Empty;

        [Column("semantische_kategorie")]
        public string SemantischeKategorie { get; set; } = string.Empty;

        [Column("steuerschluessel")]
        public string Steuerschluessel { get; set; } = string.Empty;

        [Column("updated_at")]
        public DateTime UpdatedAt { get; set; }

        [Column("ust")]
        public decimal Ust { get; set; }
    }
}
