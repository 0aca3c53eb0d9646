/*
 * Maps three Supabase Postgrest tables for incoming goods: attachments, expected arrivals and the
 * positions recorded for an arrival. An attachment hangs off either an Eingangsvorgang or a single
 * Eingangsposition, and a position belongs to an Eingangsvorgang and may point to the
 * Eingangserwartung it fulfils. The expectation and position rows carry a RowVersion column. The
 * get-only properties marked JsonIgnore are computed on the client from the mapped columns and are
 * kept out of Newtonsoft JSON serialization. The few JsonIgnore properties that have setters hold
 * display state that some other code fills in.
 */
using BribeRio.SharedModels.Attributes;
using BribeRio.SharedModels.Einkauf;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Eingang;

[Table("eingangsanhaenge")]
public class Eingangsanhang : BaseModel
{
    /// <summary>
    /// The second argument false keeps Id out of inserts, so the database assigns the key.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>
    /// Only one of this id and EingangspositionId is meant to be set; HatGenauEinenOwner reports
    /// whether that holds.
    /// </summary>
    [Column("eingangsvorgang_id")]
    public int? EingangsvorgangId { get; set; }

    [Column("eingangsposition_id")]
    public int? EingangspositionId { get; set; }

    [Column("typ")]
    public EingangAnhangTyp Typ { get; set; }

    [Column("original_dateiname")]
    public string OriginalDateiname { get; set; } = "";

    [Column("speicher_name")]
    public string SpeicherName { get; set; } = "";

    [Column("content_type")]
    public string ContentType { get; set; } = "";

    [Column("dateigroesse_bytes")]
    public long DateigroesseBytes { get; set; }

    [Column("hinzugefuegt_von_mitarbeiter_id")]
    public int? HinzugefuegtVonMitarbeiterId { get; set; }

    /// <summary>
    /// Set when the object is constructed, so a row loaded from the table overwrites it with the
    /// stored value.
    /// </summary>
    [Column("hinzugefuegt_am_utc")]
    public DateTime HinzugefuegtAmUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Compares the two HasValue flags with XOR. Only vorgang set gives true, both set gives false,
    /// and neither set also gives false.
    /// </summary>
    [JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public bool HatGenauEinenOwner => EingangsvorgangId.HasValue != EingangspositionId.HasValue;
}

[Table("eingangserwartungen")]
public class Eingangserwartung : BaseModel
{
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("serviceanfrage_id")]
    public int? ServiceanfrageId { get; set; }

    [Column("reparatur_id")]
    public int? ReparaturId { get; set; }

    [Column("kunde_id")]
    public int? KundeId { get; set; }

    [Column("produkt_id")]
    public int? ProduktId { get; set; }

    [Column("maschine_id")]
    public int? MaschineId { get; set; }

    [Column("quelle_typ")]
    public EingangHerkunft QuelleTyp { get; set; }

    [Column("quelle_dokument_id")]
    public int? QuelleDokumentId { get; set; }

    /// <summary>
    /// Unlike QuelleDokumentId, this source position reference is stored as text.
    /// </summary>
    [Column("quelle_dokument_position_id")]
    public string? QuelleDokumentPositionId { get; set; }

    [Column("rma_nummer")]
    public string RmaNummer { get; set; } = "";

    [Column("referenz_nummer")]
    public string ReferenzNummer { get; set; } = "";

    [Column("versandt_am_utc")]
    public DateTime? VersandtAmUtc { get; set; }

    [Column("voraussichtlicher_eingang_am_utc")]
    public DateTime? VoraussichtlicherEingangAmUtc { get; set; }

    [Column("gueltig_bis_am_utc")]
    public DateTime? GueltigBisAmUtc { get; set; }

    [Column("erwartete_bezeichnung")]
    public string ErwarteteBezeichnung { get; set; } = "";

    [Column("erwartete_packstuecke")]
    public decimal? ErwartetePackstuecke { get; set; }

    [Column("erwartete_menge")]
    [SqlDecimal(18, 3)]
    public decimal ErwarteteMenge { get; set; }

    [Column("eingetroffene_menge")]
    [SqlDecimal(18, 3)]
    public decimal EingetroffeneMenge { get; set; }

    [Column("einheit")]
    public string Einheit { get; set; } = "";

    [Column("erwartete_seriennummern")]
    public string ErwarteteSeriennummern { get; set; } = "";

    [Column("erwartetes_zubehoer")]
    public string ErwartetesZubehoer { get; set; } = "";

    [Column("absender")]
    public string Absender { get; set; } = "";

    [Column("versanddienstleister")]
    public string Versanddienstleister { get; set; } = "";

    [Column("sendungsnummer")]
    public string Sendungsnummer { get; set; } = "";

    [Column("status")]
    public EingangserwartungStatus Status { get; set; }

    [Column("erstellt_am_utc")]
    public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

    [Column("geaendert_am_utc")]
    public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Stored alongside the row for version comparison; nothing in this class changes it.
    /// </summary>
    [Column("row_version")]
    public long RowVersion { get; set; }

    /// <summary>
    /// Clamped at zero so over-delivery gives no negative rest: expected 10 and arrived 4 gives 6,
    /// expected 5 and arrived 7 gives 0.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public decimal Restmenge => Math.Max(0m, ErwarteteMenge - EingetroffeneMenge);

    /// <summary>
    /// The ErwarteteMenge &gt; 0 guard means an expectation with quantity 0 is never counted as
    /// fulfilled, even though its Restmenge is 0.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstVollstaendigErfuellt => ErwarteteMenge > 0m && Restmenge == 0m;

    /// <summary>
    /// With ErwarteteMenge 0 this is also false, so such an expectation is neither fulfilled nor
    /// open.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool HatPositiveRestmenge => ErwarteteMenge > 0m && Restmenge > 0m;

    /// <summary>
    /// Not computed and not mapped to a column, so it stays false until a caller sets it.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstEingangUeberfaellig { get; set; }

    /// <summary>
    /// Einkauf is displayed as "Bestellung". Any value not listed, including integers cast to the
    /// enum, falls back to "Sonstiges".
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string HerkunftAnzeige => QuelleTyp switch
    {
        EingangHerkunft.Einkauf => "Bestellung",
        EingangHerkunft.Kundenanfrage => "Kundenanfrage",
        EingangHerkunft.Serviceauftrag => "Serviceauftrag",
        EingangHerkunft.Kundenauftrag => "Kundenauftrag",
        EingangHerkunft.Retoure => "Retoure",
        EingangHerkunft.Direktannahme => "Direktannahme",
        _ => "Sonstiges"
    };

    [Newtonsoft.Json.JsonIgnore]
    public string ZustellungAnzeige { get; set; } = "";

    /// <summary>
    /// Joins only the non-blank parts with single spaces. HerkunftAnzeige is never blank, so the
    /// result always has at least one word. For example, Retoure with RmaNummer "R-1" and every
    /// other field empty gives "Retoure R-1".
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string SuchtextAnzeige =>
        string.Join(" ", new[]
        {
            HerkunftAnzeige,
            ReferenzNummer,
            RmaNummer,
            ErwarteteBezeichnung,
            Absender,
            Sendungsnummer,
            ErwarteteSeriennummern
        }.Where(t => !string.IsNullOrWhiteSpace(t)));
}

[Table("eingangspositionen")]
public class Eingangsposition : BaseModel
{
    [PrimaryKey("id", false)]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>
    /// Not nullable, so an unset position carries 0 here; HatGueltigenEingangsvorgang tests for
    /// that.
    /// </summary>
    [Column("eingangsvorgang_id")]
    public int EingangsvorgangId { get; set; }

    [Column("eingangserwartung_id")]
    public int? EingangserwartungId { get; set; }

    [Column("positions_nr")]
    public int PositionsNr { get; set; }

    [Column("reparatur_id")]
    public int? ReparaturId { get; set; }

    [Column("quelle_dokument_id")]
    public int? QuelleDokumentId { get; set; }

    [Column("quelle_dokument_position_id")]
    public string? QuelleDokumentPositionId { get; set; }

    [Column("retoure_id")]
    public int? RetoureId { get; set; }

    [Column("produkt_id")]
    public int? ProduktId { get; set; }

    [Column("bezeichnung")]
    public string Bezeichnung { get; set; } = "";

    [Column("menge")]
    [SqlDecimal(18, 3)]
    public decimal Menge { get; set; }

    [Column("einheit")]
    public string Einheit { get; set; } = "";

    [Column("seriennummer")]
    public string Seriennummer { get; set; } = "";

    [Column("chargennummer")]
    public string Chargennummer { get; set; } = "";

    [Column("inventarnummer")]
    public string Inventarnummer { get; set; } = "";

    [Column("eigentumsart")]
    public EingangEigentumsart Eigentumsart { get; set; }

    [Column("zustandsklasse")]
    public EingangZustandsklasse Zustandsklasse { get; set; }

    [Column("zustand")]
    public string Zustand { get; set; } = "";

    /// <summary>
    /// Defaults to false, so a new ordinary position starts with its condition check open until
    /// this is set to true.
    /// </summary>
    [Column("zustand_wie_erwartet")]
    public bool ZustandWieErwartet { get; set; }

    [Column("zustand_geprueft_am_utc")]
    public DateTime? ZustandGeprueftAmUtc { get; set; }

    [Column("zustand_geprueft_von_mitarbeiter_id")]
    public int? ZustandGeprueftVonMitarbeiterId { get; set; }

    [Column("zubehoer")]
    public string Zubehoer { get; set; } = "";

    [Column("disposition")]
    public Eingangsdisposition Disposition { get; set; }

    [Column("klaergrund")]
    public EingangKlaergrund Klaergrund { get; set; }

    [Column("zielabteilung_id")]
    public int? ZielabteilungId { get; set; }

    [Column("zielort")]
    public string Zielort { get; set; } = "";

    [Column("fehlerbeschreibung")]
    public string Fehlerbeschreibung { get; set; } = "";

    [Column("notiz")]
    public string Notiz { get; set; } = "";

    [Column("aufnahme_abgeschlossen_am_utc")]
    public DateTime? AufnahmeAbgeschlossenAmUtc { get; set; }

    [Column("werkstatt_bereit_am_utc")]
    public DateTime? WerkstattBereitAmUtc { get; set; }

    [Column("an_werkstatt_uebergeben_am_utc")]
    public DateTime? AnWerkstattUebergebenAmUtc { get; set; }

    [Column("gewuenschte_bearbeitung")]
    public EingangGewuenschteBearbeitung GewuenschteBearbeitung { get; set; }

    [Column("gewuenschte_bearbeitung_text")]
    public string GewuenschteBearbeitungText { get; set; } = "";

    [Column("erstellt_am_utc")]
    public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

    [Column("geaendert_am_utc")]
    public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

    [Column("row_version")]
    public long RowVersion { get; set; }

    /// <summary>
    /// A clarification reason other than Keiner, or a disposition of Ungeklaert or Quarantaene,
    /// blocks the item; either condition alone is enough.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool HatBlockierendeKlaerung =>
        Klaergrund != EingangKlaergrund.Keiner
        || Disposition is Eingangsdisposition.Ungeklaert or Eingangsdisposition.Quarantaene;

    /// <summary>
    /// Classification rests only on the description text, so renaming Bezeichnung can change
    /// whether a line counts as shipping.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstVersandposition => Versandposition.Ist(Bezeichnung);

    /// <summary>
    /// Shipping lines and refund lines, both recognised from Bezeichnung, are treated as side
    /// positions and skip the condition check.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstNebenposition =>
        IstVersandposition || EinkaufPositionArt.IstRueckerstattung(Bezeichnung);

    [Newtonsoft.Json.JsonIgnore]
    public bool ZustandPruefungOffen => !ZustandWieErwartet && !IstNebenposition;

    /// <summary>
    /// Unlike HatBlockierendeKlaerung, the disposition is ignored here, and an open condition check
    /// also counts. For example, Klaergrund Keiner with ZustandWieErwartet false on a normal item
    /// gives true.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool HatAbweichung =>
        Klaergrund != EingangKlaergrund.Keiner
        || (!ZustandWieErwartet && !IstNebenposition);

    [Newtonsoft.Json.JsonIgnore]
    public bool HatGueltigenEingangsvorgang => EingangsvorgangId > 0;

    /// <summary>
    /// This flag and the two below depend only on whether their timestamp is set; no order between
    /// the three steps is enforced here.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstVollstaendigAufgenommen => AufnahmeAbgeschlossenAmUtc is not null;

    [Newtonsoft.Json.JsonIgnore]
    public bool IstWerkstattbereit => WerkstattBereitAmUtc is not null;

    [Newtonsoft.Json.JsonIgnore]
    public bool IstAnWerkstattUebergeben => AnWerkstattUebergebenAmUtc is not null;
}
