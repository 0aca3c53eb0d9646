/*
 * Maps one row of the Dokumente table through the Supabase Postgrest attributes, with columns for
 * offer, order, delivery, dunning, correction and cancellation data side by side in one class.
 * Members marked JsonIgnore have no column: the Verweise lists and BenutzerFirma are not part of
 * the row, and IstUeberfaellig, TageUeberfaellig, SkontoBetragBerechnet and SkontoFaelligBis are
 * computed on each read from Datum, Brutto and the term columns. Columns ending in Json hold
 * nested objects or raw JSON, and Positionen holds the line snapshots. Clone gives a shallow copy
 * that shares those nested objects with its source.
 */
using BribeRio.SharedModels.Attributes;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    [Table("Dokumente")]
    public class Dokument : BaseModel
    {
        /// <summary>
        /// The false argument keeps ID out of inserted values, so the database supplies it on
        /// insert; an unsaved object reads 0.
        /// </summary>
        [PrimaryKey("id", false)]
        public int ID { get; set; }

        /// <summary>
        /// The whole AbschlagsrechnungSnapshot object goes into this one column; null leaves it
        /// empty.
        /// </summary>
        [Column("AbschlagsrechnungSnapshotJson")]
        public AbschlagsrechnungSnapshot? AbschlagsrechnungSnapshot { get; set; }

        [Column("Aenderungsdatum")]
        public DateTime Aenderungsdatum { get; set; }

        [Column("AngebotGueltigBis")]
        public DateTime? AngebotGueltigBis { get; set; }

        [Column("AngebotVerlustBemerkung")]
        public string? AngebotVerlustBemerkung { get; set; }

        [Column("AngebotVerlustgrund")]
        public AngebotVerlustgrund? AngebotVerlustgrund { get; set; }

        /// <summary>
        /// No initializer, so this and the other Verweise lists are null until code assigns them;
        /// JsonIgnore keeps them out of reads and writes of the row.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> AngebotVerweise { get; set; }

        [Column("AngelegtAm")]
        public DateTime AngelegtAm { get; set; }

        [Column("AngelegtVon")]
        public string AngelegtVon { get; set; } = string.Empty;

        [Column("AngelegtVonAnzeige")]
        public string AngelegtVonAnzeige { get; set; } = string.Empty;

        [Column("AuftragAbschlussart")]
        public AuftragAbschlussart? AuftragAbschlussart { get; set; }

        [Column("AuftragBearbeitungsstatus")]
        public AuftragBearbeitungsstatus? AuftragBearbeitungsstatus { get; set; }

        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> AuftragVerweise { get; set; }

        [Column("AusfuhrnachweisErforderlich")]
        public bool AusfuhrnachweisErforderlich { get; set; }

        [Column("AusfuhrnachweisVorhanden")]
        public bool AusfuhrnachweisVorhanden { get; set; }

        [Column("BelegBelegNr")]
        public string BelegBelegNr { get; set; } = string.Empty;

        [Column("BelegId")]
        public int? BelegId { get; set; }

        [Column("Bemerkung")]
        public string Bemerkung { get; set; } = string.Empty;

        /// <summary>
        /// Not stored in this table; only FirmaID maps the company key, to firma_id.
        /// </summary>
        [JsonIgnore]
        public BenutzerFirma? BenutzerFirma { get; set; }

        [Column("Bezahlt")]
        public bool Bezahlt { get; set; }

        [Column("Brutto")]
        public decimal Brutto { get; set; }

        /// <summary>
        /// CalculationSnapshotImmutabilityGuard.EnsureUnchanged compares a stored value with a new
        /// one by their JSON text: any difference, or null replacing a stored snapshot, throws,
        /// while a null stored value lets any new one through.
        /// </summary>
        [Column("CalculationSnapshotJson")]
        public InvoiceCalculationSnapshot? CalculationSnapshot { get; set; }

        /// <summary>
        /// BelegForderungsRegel.Richtung reads KorrekturRichtung from here only when
        /// KorrekturRichtungCode is null.
        /// </summary>
        [Column("CorrectionMetadataJson")]
        public RechnungskorrekturMetadata? CorrectionMetadata { get; set; }

        /// <summary>
        /// Base date for IstUeberfaellig, TageUeberfaellig and SkontoFaelligBis; they use only its
        /// date part, so the time of day has no effect on them.
        /// </summary>
        [Column("Datum")]
        public DateTime Datum { get; set; }

        [Column("DokumentGesendet")]
        public bool? DokumentGesendet { get; set; }

        [Column("DokumentStatus")]
        public string? DokumentStatus { get; set; }

        [Column("DokumentTyp")]
        public string? DokumentTyp { get; set; }

        [Column("EbayOrderID")]
        public int EbayOrderID { get; set; }

        [Column("EmailAbgeschickt")]
        public bool EmailAbgeschickt { get; set; }

        [Column("EndkundeName")]
        public string EndkundeName { get; set; } = string.Empty;

        [Column("externeRechnungsNr")]
        public string ExterneRechnungsNr { get; set; } = string.Empty;

        /// <summary>
        /// Stored on its own; the overdue members do not read it but add ZahlungszielInTagen to
        /// Datum.
        /// </summary>
        [Column("Faelligkeitsdatum")]
        public DateTime Faelligkeitsdatum { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("FirmenNameZusatz")]
        public string? FirmenNameZusatz { get; set; }

        [Column("Geliefert")]
        public bool? Geliefert { get; set; }

        /// <summary>
        /// A stored total; BelegOffenePostenRechner.SplitZahlungen computes a matching
        /// paid/correction pair from payment rows, turning negatively booked corrections into a
        /// positive amount, e.g. a real payment of 100 and a correction row of −20 give Bezahlt 100
        /// and Korrektur 20.
        /// </summary>
        [Column("GesamtBezahltBetrag")]
        public decimal GesamtBezahltBetrag { get; set; }

        [Column("GesamtKorrekturBetrag")]
        public decimal GesamtKorrekturBetrag { get; set; }

        [Column("Herkunft")]
        public string Herkunft { get; set; } = string.Empty;

        [Column("InnergemeinschaftlicherNachweisErforderlich")]
        public bool InnergemeinschaftlicherNachweisErforderlich { get; set; }

        [Column("InnergemeinschaftlicherNachweisVorhanden")]
        public bool InnergemeinschaftlicherNachweisVorhanden { get; set; }

        [Column("IstKulanzErledigt")]
        public bool IstKulanzErledigt { get; set; }

        [Column("IstReverseCharge")]
        public bool IstReverseCharge { get; set; }

        [Column("IstSteuerfrei")]
        public bool IstSteuerfrei { get; set; }

        /// <summary>
        /// Computed on read and never stored: a payment term is set and has passed before today.
        /// </summary>
        [JsonIgnore]
        public bool IstUeberfaellig => ZahlungszielInTagen > 0 && Datum.Date.AddDays(ZahlungszielInTagen) < DateTime.Today;

        [Column("IstVollstaendigGutgeschrieben")]
        public bool IstVollstaendigGutgeschrieben { get; set; }

        /// <summary>
        /// This code, KorrekturGrundCode and KorrekturstatusCode are non-nullable and hold 0 on a
        /// new object.
        /// </summary>
        [Column("KorrekturartCode")]
        public int KorrekturartCode { get; set; }

        [Column("KorrekturGrundCode")]
        public int KorrekturGrundCode { get; set; }

        /// <summary>
        /// Nullable code that BelegForderungsRegel.Richtung casts straight to KorrekturRichtung and
        /// prefers over CorrectionMetadata; the cast accepts any int, even one without a named enum
        /// member.
        /// </summary>
        [Column("KorrekturRichtung")]
        public int? KorrekturRichtungCode { get; set; }

        [Column("KorrekturstatusCode")]
        public int KorrekturstatusCode { get; set; }

        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> KorrekturVerweise { get; set; }

        [Column("KundeId")]
        public int? KundeId { get; set; }

        /// <summary>
        /// Nullable, so an unknown status (null) stays apart from false.
        /// </summary>
        [Column("KundeIstUnternehmerSnapshot")]
        public bool? KundeIstUnternehmerSnapshot { get; set; }

        [Column("KundeNachname")]
        public string? KundeNachname { get; set; }

        [Column("KundenInfo")]
        public string KundenInfo { get; set; } = string.Empty;

        [Column("KundeUstIdNrSnapshot")]
        public string? KundeUstIdNrSnapshot { get; set; }

        [Column("KundeVorname")]
        public string? KundeVorname { get; set; }

        /// <summary>
        /// Unlike LeistungsdatumVon this is non-nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        [Column("LeistungsdatumBis")]
        public DateTime LeistungsdatumBis { get; set; }

        [Column("LeistungsdatumVon")]
        public DateTime? LeistungsdatumVon { get; set; }

        [Column("LeistungsortIso2")]
        public string? LeistungsortIso2 { get; set; }

        [Column("LieferantId")]
        public int? LieferantId { get; set; }

        [Column("LieferantName")]
        public string LieferantName { get; set; } = string.Empty;

        [Column("LieferDatum")]
        public DateTime LieferDatum { get; set; }

        [Column("LieferLand")]
        public string? LieferLand { get; set; }

        [Column("LieferLandIso2")]
        public string? LieferLandIso2 { get; set; }

        [Column("Liefername")]
        public string? Liefername { get; set; }

        [Column("LieferOrt")]
        public string? LieferOrt { get; set; }

        [Column("LieferPlz")]
        public string? LieferPlz { get; set; }

        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> LieferscheinVerweise { get; set; }

        [Column("Lieferstrasse")]
        public string? Lieferstrasse { get; set; }

        [Column("Lieferzusatz")]
        public string? Lieferzusatz { get; set; }

        /// <summary>
        /// Nullable, so no dunning level (null) stays apart from level 0.
        /// </summary>
        [Column("Mahnstufe")]
        public int? Mahnstufe { get; set; }

        [Column("MahnungSnapshotJson")]
        public MahnungSnapshot? MahnungSnapshot { get; set; }

        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> MahnungVerweise { get; set; }

        [Column("ManuelleSteuerPruefungErforderlich")]
        public bool ManuelleSteuerPruefungErforderlich { get; set; }

        [Column("ManuelleSteuerPruefungGrund")]
        public string? ManuelleSteuerPruefungGrund { get; set; }

        [Column("Netto")]
        public decimal Netto { get; set; }

        [Column("Nr")]
        public int Nr { get; set; }

        [Column("OrderNumber")]
        public string? OrderNumber { get; set; }

        /// <summary>
        /// InvoiceLineMapper.FromSnapshot turns each stored position into a calculation line and
        /// derives the category from the VAT rate when a snapshot has none.
        /// </summary>
        [Column("Positionen")]
        [SkipSqlSchemaMigration]
        public List<DokumentPositionSnapshot>? Positionen { get; set; }

        [Column("PreisrahmenHinweis")]
        public string PreisrahmenHinweis { get; set; } = string.Empty;

        [Column("ProjektNr")]
        public string ProjektNr { get; set; } = string.Empty;

        /// <summary>
        /// ProzentRabatt, Rabatt and RabattPercent are separate columns; nothing in this class
        /// derives one from another.
        /// </summary>
        [Column("ProzentRabatt")]
        public decimal? ProzentRabatt { get; set; }

        [Column("Rabatt")]
        public decimal Rabatt { get; set; }

        [Column("RabattPercent")]
        public decimal RabattPercent { get; set; }

        [Column("RechnungslandIso2")]
        public string? RechnungslandIso2 { get; set; }

        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> RechnungVerweise { get; set; }

        [Column("ReferenzDokumentID")]
        public int? ReferenzDokumentID { get; set; }

        [Column("SchreibenBetreff")]
        public string SchreibenBetreff { get; set; } = string.Empty;

        [Column("SchreibenHtml")]
        public string SchreibenHtml { get; set; } = string.Empty;

        [Column("Skonto")]
        public decimal Skonto { get; set; }

        [Column("SkontoAktiv")]
        public bool SkontoAktiv { get; set; }

        /// <summary>
        /// Rounds Brutto × SkontoPercent / 100 to cents with midpoints away from zero, e.g. 100.25
        /// at 2 % gives 2.005 and so 2.01; it ignores SkontoAktiv and SkontoGenutzt and can differ
        /// from the stored SkontoBetragReal.
        /// </summary>
        [JsonIgnore]
        public decimal SkontoBetragBerechnet => Math.Round(Brutto * SkontoPercent / 100, 2, MidpointRounding.AwayFromZero);

        [Column("SkontoBetragReal")]
        public decimal SkontoBetragReal { get; set; }

        /// <summary>
        /// Date part of Datum plus SkontoTage at midnight: day 10 at 15:30 with 14 days gives day
        /// 24 at 00:00.
        /// </summary>
        [JsonIgnore]
        public DateTime SkontoFaelligBis => Datum.Date.AddDays(SkontoTage);

        [Column("SkontoGenutzt")]
        public bool SkontoGenutzt { get; set; }

        [Column("SkontoPercent")]
        public decimal SkontoPercent { get; set; }

        [Column("SkontoTage")]
        public int SkontoTage { get; set; }

        /// <summary>
        /// Kept as a raw JSON string, unlike the typed snapshot columns, so callers parse it
        /// themselves.
        /// </summary>
        [Column("SteuerentscheidungSnapshotJson")]
        public string? SteuerentscheidungSnapshotJson { get; set; }

        [Column("SteuerfallCode")]
        public string SteuerfallCode { get; set; } = string.Empty;

        [Column("SteuerprofilCode")]
        public string SteuerprofilCode { get; set; } = string.Empty;

        [Column("Storniert")]
        public bool Storniert { get; set; }

        [Column("StornoBemerkung")]
        public string StornoBemerkung { get; set; } = string.Empty;

        [JsonIgnore]
        public IReadOnlyList<VerknuepfterBelegVerweis> StornoVerweise { get; set; }

        /// <summary>
        /// Whole days since the payment term passed, else 0.
        /// </summary>
        [JsonIgnore]
        public int TageUeberfaellig => IstUeberfaellig ? (DateTime.Today - Datum.Date.AddDays(ZahlungszielInTagen)).Days : 0;

        [Column("Titel")]
        public string? Titel { get; set; }

        /// <summary>
        /// The property name differs from the column; the mapping follows the Column attribute,
        /// TrackingNummer.
        /// </summary>
        [Column("TrackingNummer")]
        public string TrackingNumber { get; set; } = string.Empty;

        /// <summary>
        /// Holds Guid.Empty on a new object.
        /// </summary>
        [Column("User_Id")]
        public Guid User_Id { get; set; }

        [Column("Ust")]
        public decimal Ust { get; set; }

        [Column("UstPercent")]
        public decimal UstPercent { get; set; }

        [Column("VersandCarrierCode")]
        public string VersandCarrierCode { get; set; } = string.Empty;

        [Column("Versandkosten")]
        public decimal Versandkosten { get; set; }

        [Column("ZahlungseingangDatum")]
        public DateTime? ZahlungseingangDatum { get; set; }

        [Column("ZahlungseingangGuthabenBetrag")]
        public decimal ZahlungseingangGuthabenBetrag { get; set; }

        [Column("ZahlungseingangOffenerBetrag")]
        public decimal ZahlungseingangOffenerBetrag { get; set; }

        [Column("Zahlungsfrist")]
        public string Zahlungsfrist { get; set; } = string.Empty;

        [Column("Zahlungsmethode")]
        public string Zahlungsmethode { get; set; } = string.Empty;

        [Column("ZahlungStatus")]
        public string? ZahlungStatus { get; set; }

        /// <summary>
        /// Only values above 0 make a document overdue. Example: Datum on day 1 with 14 days gives
        /// day 15; IstUeberfaellig turns true from day 16, since the check is strict against local
        /// DateTime.Today, and on day 18 TageUeberfaellig is 3.
        /// </summary>
        [Column("ZahlungszielInTagen")]
        public int ZahlungszielInTagen { get; set; }

        [Column("StorniertAmUtc")]
        public DateTime? StorniertAmUtc { get; set; }

        /// <summary>
        /// MemberwiseClone copies references only, so the clone shares Positionen, the snapshot
        /// objects, the Verweise lists and BenutzerFirma with the original; changing an element of
        /// a shared list shows in both, while assigning a new property value does not.
        /// </summary>
        public Dokument Clone() => (Dokument)MemberwiseClone();
    }
}
