/*
 * Maps one row of the reklamationen table, for customer and supplier cases alike, onto a Supabase
 * Postgrest model, with each Column attribute binding a property to its column. The property
 * defaults fill a newly constructed case before anything is stored. The JsonIgnore properties at
 * the end are computed from stored fields and are left out of serialization. FallRegeln reads
 * IstBeendet and the due and follow-up dates to decide whether a case is open or overdue.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Attributes;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>
    /// Ein Fall — die eine Zeile in <c>reklamationen</c>, für Kunden- wie Lieferantenreklamationen;
    /// die Seite bestimmt <see cref="Richtung"/>.
    /// </summary>
    [Table("reklamationen")]
    public class Reklamation : BaseModel
    {
        // === Identität ===
        [PrimaryKey("id", false)]
        public int Id { get; set; }
        /// <summary>
        /// Blank or whitespace means no number yet: HatNummer is then false and
        /// FallRegeln.Zusammenfassung leaves the number out.
        /// </summary>
        [Column("reklamations_nr")]
        public string ReklamationsNr { get; set; } = "";
        [Column("firma_id")]
        public int FirmaId { get; set; }
        [Column("kunde_id")]
        public int? KundeId { get; set; }
        [Column("ansprechpartner_id")]
        public int? AnsprechpartnerId { get; set; }
        /// <summary>
        /// Richtung des Falls: gegen den Lieferanten oder vom Kunden auf uns.
        /// </summary>
        [Column("richtung")]
        public ReklamationRichtung Richtung { get; set; }
        /// <summary>
        /// Der Lieferant.
        /// </summary>
        [Column("lieferant_id")]
        public int? LieferantId { get; set; }
        /// <summary>
        /// Ansprechpartner bei <see cref="LieferantId"/>.
        /// </summary>
        [Column("lieferant_kontakt_id")]
        public int? LieferantKontaktId { get; set; }
        /// <summary>
        /// Die Bestellung, auf die sich der Fall bezieht.
        /// </summary>
        [Column("einkauf_bestellung_id")]
        public int? EinkaufBestellungId { get; set; }
        /// <summary>
        /// Wareneingang oder Eingangsrechnung des Falls.
        /// </summary>
        [Column("eingangsvorgang_id")]
        public int? EingangsvorgangId { get; set; }
        /// <summary>
        /// Verantwortlicher Mitarbeiter.
        /// </summary>
        [Column("verantwortlicher_mitarbeiter_id")]
        public int? VerantwortlicherMitarbeiterId { get; set; }

        // === Einordnung ===
        [Column("art")]
        public ReklamationsArt Art { get; set; } = ReklamationsArt.SonstigerMangel;
        /// <summary>
        /// Cause and classification both start as Ungeklaert, so a new case stays unresolved until
        /// someone sets them.
        /// </summary>
        [Column("vermutete_ursache")]
        public ReklamationUrsache VermuteteUrsache { get; set; } = ReklamationUrsache.Ungeklaert;
        [Column("einordnung")]
        public ReklamationEinordnung Einordnung { get; set; } = ReklamationEinordnung.Ungeklaert;
        [Column("prioritaet")]
        public ReklamationPrioritaet Prioritaet { get; set; } = ReklamationPrioritaet.Normal;

        // === Forderung & Abschluss ===
        [Column("forderung_betrag")]
        public decimal? ForderungBetrag { get; set; }
        /// <summary>
        /// Like ForderungBetrag this is nullable, so null means not entered and stays distinct from
        /// an amount of 0.
        /// </summary>
        [Column("ausgleich_betrag")]
        public decimal? AusgleichBetrag { get; set; }
        [Column("ausgleich_art")]
        public FallAusgleichArt? AusgleichArt { get; set; }
        /// <summary>
        /// Defaults to EUR when a case is created without a currency.
        /// </summary>
        [Column("waehrung")]
        public string Waehrung { get; set; } = "EUR";

        // === Status und Fristen ===
        [Column("status")]
        public ReklamationStatus Status { get; set; }
        [Column("naechster_schritt")]
        public string NaechsterSchritt { get; set; } = "";

        /// <summary>
        /// Due date and follow-up date both feed FallRegeln.NaechsteFrist, which takes the earliest
        /// of them and of the open contact commitments; null dates are skipped.
        /// </summary>
        [Column("faellig_am_utc")]
        public DateTime? FaelligAmUtc { get; set; }
        /// <summary>
        /// FallAnzeige.TageBis treats any value whose Kind is not Local as UTC, so these fields are
        /// expected to hold UTC.
        /// </summary>
        [Column("wiedervorlage_am_utc")]
        public DateTime? WiedervorlageAmUtc { get; set; }

        // === Termine ===
        [Column("gemeldet_am_utc")]
        public DateTime GemeldetAmUtc { get; set; } = DateTime.UtcNow;
        [Column("festgestellt_am_utc")]
        public DateTime? FestgestelltAmUtc { get; set; }
        [Column("lieferdatum_utc")]
        public DateTime? LieferdatumUtc { get; set; }
        [Column("schadenseintritt_am_utc")]
        public DateTime? SchadenseintrittAmUtc { get; set; }

        // === Texte ===
        [Column("mangelbeschreibung")]
        public string Mangelbeschreibung { get; set; } = "";
        [Column("interne_bemerkung")]
        public string InterneBemerkung { get; set; } = "";
        [Column("kundentext")]
        public string Kundentext { get; set; } = "";

        // === Forderung & Abschluss ===
        [Column("kundenforderung")]
        public Kundenforderung? GeforderteLoesung { get; set; }
        [Column("kundenforderung_text")]
        public string KundenforderungText { get; set; } = "";

        /// <summary>
        /// Null means no own decision yet; IstEntschieden and IstAbgelehnt both read this field.
        /// </summary>
        [Column("eigene_entscheidung")]
        public ReklamationEntscheidung? EigeneEntscheidung { get; set; }
        [Column("entschieden_von_mitarbeiter_id")]
        public int? EntschiedenVonMitarbeiterId { get; set; }
        [Column("entschieden_am_utc")]
        public DateTime? EntschiedenAmUtc { get; set; }
        [Column("entscheidung_begruendung")]
        public string EntscheidungBegruendung { get; set; } = "";
        [Column("ist_kulanz")]
        public bool IstKulanz { get; set; }

        [Column("ablehnungsgrund")]
        public ReklamationAblehnungsgrund? Ablehnungsgrund { get; set; }
        /// <summary>
        /// Set independently of Status, which alone drives IstBeendet.
        /// </summary>
        [Column("abgeschlossen_am_utc")]
        public DateTime? AbgeschlossenAmUtc { get; set; }
        [Column("abschluss_ergebnis")]
        public string AbschlussErgebnis { get; set; } = "";

        // === Verwaltung ===
        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Like ErstelltAmUtc, this defaults to the moment the object is constructed, not the
        /// moment it is saved.
        /// </summary>
        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;
        [Column("row_version")]
        [SkipSqlSchemaMigration]
        public long RowVersion { get; set; }

        // === Komfort-Indikatoren, nie gespeichert ===
        [JsonIgnore] public bool HatNummer => !string.IsNullOrWhiteSpace(ReklamationsNr);
        /// <summary>
        /// True for any decision, including a rejection.
        /// </summary>
        [JsonIgnore] public bool IstEntschieden => EigeneEntscheidung.HasValue;
        /// <summary>
        /// Null compares unequal, so an undecided case is never counted as rejected.
        /// </summary>
        [JsonIgnore] public bool IstAbgelehnt =>
            EigeneEntscheidung == ReklamationEntscheidung.ReklamationAbgelehnt;
        /// <summary>
        /// Only Abgeschlossen and Storniert end a case; KundenseitigErledigt still counts as open
        /// for FallRegeln.IstOffen, although FallAnzeige gives it the Erledigt tone.
        /// </summary>
        [JsonIgnore] public bool IstBeendet =>
            Status is ReklamationStatus.Abgeschlossen or ReklamationStatus.Storniert;
        /// <summary>
        /// Matches FallBeschriftung: GegenLieferant is a supplier case, and every other direction
        /// is treated as a customer case.
        /// </summary>
        [JsonIgnore] public bool IstLieferantenfall => Richtung == ReklamationRichtung.GegenLieferant;
    }
}
