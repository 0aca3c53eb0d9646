using System;
using Newtonsoft.Json;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Eine OSS/IOSS-Meldung fuer einen Besteuerungszeitraum: ein Mandant, ein Quartal.
///
/// Summen, Fristen, Zahlungsdaten und Hashes werden gespeichert und nicht laufend
/// nachgerechnet: Export und Hash verweisen auf eine bestimmte Berechnung.
/// </summary>
[Table("oss_meldungen")]
public class OssReturn : BaseModel
{
    [PrimaryKey("id", shouldInsert: false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("registrierung_id")]
    public int? RegistrierungId { get; set; }

    [Column("jahr")]
    public int Jahr { get; set; }

    [Column("quartal")]
    public int Quartal { get; set; }

    /// <summary>Siehe <see cref="OssMeldeverfahren"/>.</summary>
    [Column("verfahren")]
    public string Verfahren { get; set; } = "OssUnion";

    /// <summary>Siehe <see cref="OssReturnStatus"/>.</summary>
    [Column("status")]
    public string Status { get; set; } = "Entwurf";

    [Column("transaktionen_anzahl")]
    public int TransaktionenAnzahl { get; set; }

    [Column("ausgeschlossene_transaktionen")]
    public int AusgeschlosseneTransaktionen { get; set; }

    [SqlDecimal(18, 2)]
    [Column("bemessungsgrundlage_eur")]
    public decimal BemessungsgrundlageEur { get; set; }

    [SqlDecimal(18, 2)]
    [Column("steuerbetrag_eur")]
    public decimal SteuerbetragEur { get; set; }

    [Column("ist_nullmeldung")]
    public bool IstNullmeldung { get; set; }

    /// <summary>
    /// Stored rather than read from OssQuartal, so the return keeps the deadline that applied when
    /// it was calculated.
    /// </summary>
    [Column("abgabefrist")]
    public DateTime? Abgabefrist { get; set; }

    [Column("zahlungsfrist")]
    public DateTime? Zahlungsfrist { get; set; }

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;

    [Column("erstellt_von")]
    public string? ErstelltVon { get; set; }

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

    [Column("uebermittlungsreferenz")]
    public string? Uebermittlungsreferenz { get; set; }

    /// <summary>
    /// Version des BOP-CSV-Generators.
    /// </summary>
    [Column("csv_version")]
    public string? CsvVersion { get; set; }

    /// <summary>
    /// SHA-256-Hash der tatsaechlich uebergebenen CSV-Datei.
    /// </summary>
    [Column("export_hash")]
    public string? ExportHash { get; set; }

    /// <summary>
    /// SHA-256 ueber die Eingabedaten (Satzmenge, Summen, Quittungen, Fristen).
    /// </summary>
    [Column("berechnung_hash")]
    public string? BerechnungHash { get; set; }

    /// <summary>
    /// Version der Berechnungsregeln. Ohne sie schliesst der Hash Aenderungen
    /// an der Berechnung nicht ein.
    /// </summary>
    [Column("regel_version")]
    public string? RegelVersion { get; set; }

    /// <summary>
    /// Null means no payment recorded, which is distinct from a recorded payment of 0.
    /// </summary>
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
    /// Derived from Status and excluded from JSON serialization, so it is never sent as a column.
    /// The comparison is case-sensitive, and renaming one of these enum members changes which
    /// stored statuses count as frozen.
    /// </summary>
    [JsonIgnore]
    public bool IstEingefroren
    {
        get
        {
            return Status is (
                nameof(OssReturnStatus.Uebermittelt)
                or nameof(OssReturnStatus.Bezahlt)
                or nameof(OssReturnStatus.Gesperrt));
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException if the stored Quartal is outside 1..4.
    /// </summary>
    public OssQuartal AlsQuartal() => new OssQuartal(Jahr, Quartal);

    /// <summary>
    /// Flache Kopie aller Werte einschliesslich Status.
    /// </summary>
    public OssReturn Kopie() => (OssReturn)MemberwiseClone();
}

/// <summary>
/// Konflikt bei der Bearbeitung einer OSS-Meldung.
/// </summary>
public sealed class OssMeldungKonfliktException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing catch blocks for that type also catch
    /// conflicts.
    /// </summary>
    public OssMeldungKonfliktException(string message) : base(message)
    {
    }
}
