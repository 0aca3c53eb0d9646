/*
 * Maps one row of the eingangbuch_vertraege table to a Supabase Postgrest model that describes a
 * contract. It covers the supplier's identifiers, the amount and tax rate, the billing interval
 * and first due date, term and notice rules, cancellation dates, an attached file, and audit
 * columns. A column flagged ignoreOnInsert or ignoreOnUpdate is left out of the payload for that
 * operation, so its value is expected from the database side.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("eingangbuch_vertraege")]
    public class Vertrag : BaseModel
    {
        [PrimaryKey("id")]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("art")]
        public VertragsArt Art { get; set; }

        [Column("bezeichnung")]
        public string Bezeichnung { get; set; } = string.Empty;

        [Column("lieferant")]
        public string Lieferant { get; set; } = string.Empty;

        [Column("lieferant_ustid")]
        public string? LieferantUstId { get; set; }

        [Column("lieferant_iban")]
        public string? LieferantIban { get; set; }

        [Column("vertragsnummer")]
        public string? Vertragsnummer { get; set; }

        [Column("kundennummer")]
        public string? Kundennummer { get; set; }

        [Column("kategorie")]
        public string? Kategorie { get; set; }

        /// <summary>
        /// AutomatischAb is never sent on insert or update, so through this model it is only ever
        /// read back.
        /// </summary>
        [Column("automatisch_ab", ignoreOnInsert: true, ignoreOnUpdate: true)]
        public DateTime? AutomatischAb { get; set; }

        [Column("betrag")]
        public decimal Betrag { get; set; }

        /// <summary>
        /// A new instance starts at 19m unless the caller sets another rate.
        /// </summary>
        [Column("steuersatz")]
        public decimal Steuersatz { get; set; } = 19m;

        /// <summary>
        /// New instances default to a one-month interval and to ImVoraus being true.
        /// </summary>
        [Column("intervall_monate")]
        public int IntervallMonate { get; set; } = 1;

        [Column("im_voraus")]
        public bool ImVoraus { get; set; } = true;

        [Column("betrag_variabel")]
        public bool BetragVariabel { get; set; }

        /// <summary>
        /// The JSON is kept as raw text; nothing in this model parses or validates it, and the same
        /// holds for ErledigteHinweiseJson.
        /// </summary>
        [Column("preisaenderungen_json")]
        public string? PreisaenderungenJson { get; set; }

        [Column("erste_faelligkeit")]
        public DateTime ErsteFaelligkeit { get; set; }

        [Column("dauerrechnung")]
        public bool Dauerrechnung { get; set; }

        [Column("beginn")]
        public DateTime Beginn { get; set; }

        [Column("mindestlaufzeit_monate")]
        public int MindestlaufzeitMonate { get; set; }

        [Column("verlaengerung_monate")]
        public int VerlaengerungMonate { get; set; }

        [Column("kuendigungsfrist_wert")]
        public int KuendigungsfristWert { get; set; }

        [Column("kuendigungsfrist_einheit")]
        public FristEinheit KuendigungsfristEinheit { get; set; } = FristEinheit.Monate;

        [Column("gekuendigt_am")]
        public DateTime? GekuendigtAm { get; set; }

        [Column("gekuendigt_zum")]
        public DateTime? GekuendigtZum { get; set; }

        [Column("datei_pfad")]
        public string? DateiPfad { get; set; }

        [Column("datei_name")]
        public string? DateiName { get; set; }

        [Column("notiz")]
        public string? Notiz { get; set; }

        /// <summary>
        /// Version starts at 1 for a new instance; nothing in this class changes it.
        /// </summary>
        [Column("version")]
        public int Version { get; set; } = 1;

        [Column("erledigte_hinweise_json")]
        public string? ErledigteHinweiseJson { get; set; }

        [Column("archiviert")]
        public bool Archiviert { get; set; }

        /// <summary>
        /// ErstelltAm is never written from here, and ErstelltVon is sent only on insert, so an
        /// update cannot overwrite the creator.
        /// </summary>
        [Column("erstellt_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
        public DateTime ErstelltAm { get; set; }

        [Column("erstellt_von", ignoreOnUpdate: true)]
        public Guid? ErstelltVon { get; set; }

        /// <summary>
        /// The change columns are omitted on insert and sent only on update.
        /// </summary>
        [Column("geaendert_am", ignoreOnInsert: true)]
        public DateTime? GeaendertAm { get; set; }

        [Column("geaendert_von", ignoreOnInsert: true)]
        public Guid? GeaendertVon { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy of every field, including those inherited from
        /// BaseModel; reference-typed fields end up shared between the original and the copy.
        /// </summary>
        public Vertrag Kopie() => (Vertrag)MemberwiseClone();
    }
}
