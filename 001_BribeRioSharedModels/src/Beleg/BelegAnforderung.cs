/*
 * Maps one row of the beleg_anforderungen table to a Supabase Postgrest model, with its columns
 * grouped by sending, payment, follow-up, draft, signature, reply, closing without a document and
 * creation. The timestamps that carry JsonConverter attributes are read and written through
 * UtcTimestamptzConverter. IstGesendet and IstOffen derive the request's state from which of these
 * timestamps are set, and Kopie gives a detached copy for editing.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Beleg;

/// <summary>Eine an den Kunden gestellte Beleg-Anforderung.</summary>
[Table("beleg_anforderungen")]
public class BelegAnforderung : Supabase.Postgrest.Models.BaseModel
{
    /// <summary>
    /// Passing false leaves the id out of inserts, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("umsatz_id")]
    public int UmsatzId { get; set; }

    [Column("konto_id")]
    public int? KontoId { get; set; }

    /// <summary>Der Buchungspartner.</summary>
    [Column("lieferant_id")]
    public int? LieferantId { get; set; }

    [Column("message_id")]
    public string? MessageId { get; set; }

    /// <summary>
    /// Any non-null value counts as sent for IstGesendet and IstOffen.
    /// </summary>
    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("gesendet_am")]
    public DateTime? GesendetAm { get; set; }

    [Column("gesendet_von")]
    public Guid? GesendetVon { get; set; }

    // ── Zahlungsinfo ───────────────────────────────────────────────

    [Column("zahlung_datum")]
    public DateTime ZahlungDatum { get; set; }

    [Column("zahlung_betrag")]
    public decimal ZahlungBetrag { get; set; }

    [Column("zahlung_zweck")]
    public string ZahlungZweck { get; set; } = "";

    /// <summary>Name der Gegenseite der Buchung.</summary>
    [Column("gegenname")]
    public string Gegenname { get; set; } = "";

    // ── Nachfassen ─────────────────────────────────────────────────

    [Column("nachfassen_tage")]
    public int NachfassenTage { get; set; }

    [Column("nachfassen_am")]
    public DateTime? NachfassenAm { get; set; }

    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("nachgefasst_am")]
    public DateTime? NachgefasstAm { get; set; }

    [Column("nachfass_message_id")]
    public string? NachfassMessageId { get; set; }

    /// <summary>
    /// Starts at 0 on a new object.
    /// </summary>
    [Column("nachfass_versuche")]
    public int NachfassVersuche { get; set; }

    [Column("nachfass_fehler")]
    public string? NachfassFehler { get; set; }

    // ── Entwurf ────────────────────────────────────────────────────

    [Column("entwurf_schluessel")]
    public string EntwurfSchluessel { get; set; } = "";

    [Column("empfaenger")]
    public string Empfaenger { get; set; } = "";

    [Column("empfaenger_name")]
    public string EmpfaengerName { get; set; } = "";

    [Column("betreff")]
    public string Betreff { get; set; } = "";

    // ── Signatur ───────────────────────────────────────────────────

    [Column("signatur_html")]
    public string? SignaturHtml { get; set; }

    /// <summary>
    /// A new object starts with "de" unless the caller sets another value.
    /// </summary>
    [Column("sprache")]
    public string Sprache { get; set; } = "de";

    // ── Beantwortung ───────────────────────────────────────────────

    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("beantwortet_am")]
    public DateTime? BeantwortetAm { get; set; }

    [Column("antwort_email_id")]
    public long? AntwortEmailId { get; set; }

    [Column("antwort_von")]
    public string? AntwortVon { get; set; }

    [Column("antwort_betreff")]
    public string? AntwortBetreff { get; set; }

    // ── Erledigung ohne Beleg ──────────────────────────────────────

    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("erledigt_am")]
    public DateTime? ErledigtAm { get; set; }

    [Column("erledigt_grund")]
    public string? ErledigtGrund { get; set; }

    // ── Verwaltung ─────────────────────────────────────────────────

    [JsonConverter(typeof(UtcTimestamptzConverter))]
    [Column("erstellt_am", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime ErstelltAm { get; set; }

    /// <summary>
    /// ignoreOnUpdate sends the creator only on insert, so later updates cannot overwrite it.
    /// ErstelltAm above is never sent, on insert or on update.
    /// </summary>
    [Column("erstellt_von", ignoreOnUpdate: true)]
    public Guid? ErstelltVon { get; set; }

    /// <summary>
    /// JsonIgnore keeps this derived flag out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool IstGesendet => GesendetAm.HasValue;

    /// <summary>
    /// Open means sent, not yet answered and not closed. A request that was sent and then answered,
    /// or closed via ErledigtAm, is no longer open. An unsent request is never open.
    /// </summary>
    [JsonIgnore]
    public bool IstOffen => GesendetAm.HasValue && !BeantwortetAm.HasValue && !ErledigtAm.HasValue;

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every property declared here is a value type or a
    /// string, so changing the copy's properties leaves the original unchanged.
    /// </summary>
    public BelegAnforderung Kopie() => (BelegAnforderung)MemberwiseClone();
}
