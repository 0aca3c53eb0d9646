using System;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Kopf einer Umsatzsteuer-Sonderverfahrensmeldung je Mandant und Voranmeldungszeitraum.
///
/// <para>Mapping zu <c>oss_meldungen</c>.</para>
/// </summary>
[Table("oss_meldungen")]
public class OssReturn : BaseModel
{
    /// <summary>
    /// The database assigns this key, and return lines point to it through MeldungId.
    /// </summary>
    [PrimaryKey("id")]
    public long Id { get; set; }

    /// <summary>
    /// Per the schema's RLS pattern, every query on this table must filter on this value.
    /// </summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>Kalenderjahr des Voranmeldungszeitraums.</summary>
    [Column("jahr")]
    public int Jahr { get; set; }

    /// <summary>Kalenderquartal 1–4. Diese Meldung deckt ausschließlich die EU- bzw. IOSS-Umsätze ab.</summary>
    [Column("quartal")]
    public int Quartal { get; set; }

    /// <summary>
    /// This holds the name of a SpecialVatScheme member as text; the default matches OssUnion.
    /// </summary>
    [Column("verfahren")]
    public string Verfahren { get; set; } = "OssUnion";

    /// <summary>
    /// IstEingefroren matches these status strings literally. A misspelt or differently cased value
    /// does not freeze the return.
    /// </summary>
    [Column("status")]
    public string Status { get; set; } = "Entwurf";

    /// <summary>
    /// This is set in UTC when the object is created, and is overwritten when a stored row is
    /// loaded.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;

    [Column("registrierung_id")]
    public int? RegistrierungId { get; set; }

    [Column("transaktionen_anzahl")]
    public int TransaktionenAnzahl { get; set; }

    [Column("ausgeschlossene_transaktionen")]
    public int AusgeschlosseneTransaktionen { get; set; }

    /// <summary>Summe der Nettobeträge in EUR je Quartal.</summary>
    [SqlDecimal(18, 2)]
    [Column("bemessungsgrundlage_eur")]
    public decimal BemessungsgrundlageEur { get; set; }

    [SqlDecimal(18, 2)]
    [Column("steuerbetrag_eur")]
    public decimal SteuerbetragEur { get; set; }

    /// <summary>
    /// This marks a return filed with no reportable supplies, where both sums are zero.
    /// </summary>
    [Column("ist_nullmeldung")]
    public bool IstNullmeldung { get; set; }

    [Column("abgabefrist")]
    public DateTime? Abgabefrist { get; set; }

    [Column("zahlungsfrist")]
    public DateTime? Zahlungsfrist { get; set; }

    // --- Audit-Felder ---------------------------------------------------------

    [Column("erstellt_von")]
    public string? ErstelltVon { get; set; }

    /// <summary>
    /// The property name differs in spelling from the column; the Column attribute alone decides
    /// the mapping.
    /// </summary>
    [Column("geprueft_am")]
    public DateTime? GepruefeAm { get; set; }

    [Column("geprueft_von")]
    public string? GepruefeVon { get; set; }

    [Column("freigegeben_am")]
    public DateTime? FreigegebenAm { get; set; }

    [Column("freigegeben_von")]
    public string? FreigegebenVon { get; set; }

    [Column("exportiert_am")]
    public DateTime? ExportiertAm { get; set; }

    [Column("exportiert_von")]
    public string? ExportiertVon { get; set; }

    [Column("uebermittelt_am")]
    public DateTime? UebermitteltAm { get; set; }

    [Column("uebermittelt_von")]
    public string? UebermitteltVon { get; set; }

    [Column("bezahlt_am")]
    public DateTime? BezahltAm { get; set; }

    [Column("bezahlt_von")]
    public string? BezahltVon { get; set; }

    // --- nur BZSt-Einreichung ------------------------------------------------

    [Column("uebermittlungsreferenz")]
    public string? Uebermittlungsreferenz { get; set; }

    // --- Integrität: Hashes, damit eine Änderung nach Freigabe erkennbar wird --

    [Column("csv_version")]
    public string? CsvVersion { get; set; }

    /// <summary>
    /// ExportHash and BerechnungHash make a change after approval detectable. Any recalculation or
    /// re-export of a frozen return will no longer match them.
    /// </summary>
    [Column("export_hash")]
    public string? ExportHash { get; set; }

    [Column("berechnung_hash")]
    public string? BerechnungHash { get; set; }

    [Column("regel_version")]
    public string? RegelVersion { get; set; }

    // --- Zahlung ---------------------------------------------------------------

    /// <summary>Gezahlter Betrag der Zahllast.</summary>
    [SqlDecimal(18, 2)]
    [Column("zahlung_betrag")]
    public decimal? ZahlungBetrag { get; set; }

    [Column("zahlung_datum")]
    public DateTime? ZahlungDatum { get; set; }

    [Column("bank_transaktion_id")]
    public string? BankTransaktionId { get; set; }

    [Column("zahlungsreferenz")]
    public string? Zahlungsreferenz { get; set; }

    /// <summary>
    /// Eingefrorene Meldungen (<c>Uebermittelt</c>/<c>Bezahlt</c>/<c>Gesperrt</c>) dürfen nicht
    /// still verändert werden.
    /// </summary>
    [JsonIgnore]
    public bool IstEingefroren => Status is "Uebermittelt" or "Bezahlt" or "Gesperrt";

    /// <summary>
    /// This carries the return's period as an OssQuartal value for period-based lookups.
    /// </summary>
    public OssQuartal AlsQuartal() => new(Jahr, Quartal);
}

/// <summary>
/// Zeile je Meldekomponente — Grundlage des CSV-Exports.
/// Dieses Modell führt die USt-IdNr. und die Steuernummer mit: zwei
/// Niederlassungen desselben Mandanten im selben Niederlassungsstaat sind daher trennbar.
/// </summary>
[Table("oss_meldungszeilen")]
public class OssReturnLine : BaseModel
{
    [PrimaryKey("id")]
    public long Id { get; set; }

    /// <summary>
    /// This refers to OssReturn.Id, so the type is long to match.
    /// </summary>
    [Column("meldung_id")]
    public long MeldungId { get; set; }

    /// <summary>Denormalisiert, damit RLS ohne Join auf den Kopf greift.</summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>1 = Inlandsumsatz, 2 = OSS-Datensatz inkl. IOSS.</summary>
    [Column("satzart")]
    public int Satzart { get; set; }

    /// <summary>Abgangsland (Satzart 2), z. B. <c>DE</c>.</summary>
    [Column("abgangsland_bop")]
    public string? AbgangslandBop { get; set; }

    /// <summary>Niederlassungsland (Satzart 2), z. B. <c>DE</c>.</summary>
    [Column("niederlassung_land_bop")]
    public string? NiederlassungLandBop { get; set; }

    /// <summary>
    /// This is the only country field that is never null; lines are grouped by it in the export.
    /// </summary>
    [Column("verbrauchsland_bop")]
    public string VerbrauchslandBop { get; set; } = string.Empty;

    [Column("ust_id_nr")]
    public string? UstIdNr { get; set; }

    [Column("steuernummer")]
    public string? Steuernummer { get; set; }

    [Column("art_warenlieferer")]
    public int? ArtWarenlieferer { get; set; }

    [Column("vat_satzart")]
    public string VatSatzart { get; set; } = "Unknown";

    /// <summary>
    /// The rate is in percent with two decimals, so the maximum value is 999.99.
    /// </summary>
    [SqlDecimal(5, 2)]
    [Column("vat_satz")]
    public decimal VatSatz { get; set; }

    [SqlDecimal(18, 2)]
    [Column("bemessungsgrundlage_eur")]
    public decimal BemessungsgrundlageEur { get; set; }

    [SqlDecimal(18, 2)]
    [Column("steuerbetrag_eur")]
    public decimal SteuerbetragEur { get; set; }

    [Column("transaktionen_anzahl")]
    public int TransaktionenAnzahl { get; set; }

    // --- Berichtigung je ursprünglichem Quartal ------------------------------

    [Column("ursprung_jahr")]
    public int? UrsprungJahr { get; set; }

    [Column("ursprung_quartal")]
    public int? UrsprungQuartal { get; set; }

    /// <summary>
    /// The two correction amounts are set only on correction lines, together with UrsprungJahr and
    /// UrsprungQuartal. Ordinary lines leave all four null.
    /// </summary>
    [SqlDecimal(18, 2)]
    [Column("bisher_erklaerter_betrag")]
    public decimal? BisherErklaerterBetrag { get; set; }

    [SqlDecimal(18, 2)]
    [Column("berichtigter_betrag")]
    public decimal? BerichtigterBetrag { get; set; }

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Prüft vor dem Ablegen, dass eine Meldung einen gültigen Besteuerungszeitraum
/// (<c>jahr</c>/<c>quartal</c>) trägt — sonst wäre sie über keine Quartalsansicht auffindbar.
/// </summary>
public static class OssMeldungSpeicherPruefung
{
    /// <summary>
    /// Call this before storing a return. A failed check throws rather than returning a result.
    /// </summary>
    public static void Pruefe(OssReturn meldung)
    {
        if (meldung is null)
        {
            throw new ArgumentNullException(nameof(meldung));
        }

        // Only the period is checked. Year 0 or below, or a quarter outside 1–4, would produce a
        // row that no quarter view can find.
        if (meldung.Jahr <= 0 || meldung.Quartal is < 1 or > 4)
        {
            throw new InvalidOperationException(
                $"Ungueltiger Besteuerungszeitraum {meldung.Jahr}/Q{meldung.Quartal}. " +
                "Eine so abgelegte Meldung waere ueber keine Quartalsansicht auffindbar.");
        }
    }
}
