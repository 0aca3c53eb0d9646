/*
 * Maps one row of the oss_meldungszeilen table through Supabase Postgrest attributes, one
 * aggregate per return and VAT rate type. MeldungId links the row to its return, and FirmaId links
 * it to the company. Every column except erstellt_am uses NullValueHandling.Include, so null
 * values are written rather than left out. The Ursprung and Betrag fields are nullable and are
 * used only when a line corrects an earlier return.
 */
using System;
using Newtonsoft.Json;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Ein Aggregat je <c>oss_meldung × VAT-Satzart</c>.
/// </summary>
[Table("oss_meldungszeilen")]
public class OssReturnLine : BaseModel
{
    /// <summary>
    /// The false argument keeps Id out of inserts, so the database assigns the key.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("meldung_id", NullValueHandling.Include)]
    public long MeldungId { get; set; }

    [Column("firma_id", NullValueHandling.Include)]
    public int FirmaId { get; set; }

    [Column("satzart", NullValueHandling.Include)]
    public int Satzart { get; set; }

    [Column("abgangsland_bop", NullValueHandling.Include)]
    public string AbgangslandBop { get; set; }

    /// <summary>
    /// Unlike the other country codes, VerbrauchslandBop starts as an empty string rather than
    /// null.
    /// </summary>
    [Column("verbrauchsland_bop", NullValueHandling.Include)]
    public string VerbrauchslandBop { get; set; } = string.Empty;

    [Column("niederlassung_land_bop", NullValueHandling.Include)]
    public string NiederlassungLandBop { get; set; }

    [Column("ust_id_nr", NullValueHandling.Include)]
    public string UstIdNr { get; set; }

    [Column("steuernummer", NullValueHandling.Include)]
    public string Steuernummer { get; set; }

    [Column("art_warenlieferer", NullValueHandling.Include)]
    public int? ArtWarenlieferer { get; set; }

    /// <summary>
    /// A line whose rate type is never set is saved with the text "Unknown".
    /// </summary>
    [Column("vat_satzart", NullValueHandling.Include)]
    public string VatSatzart { get; set; } = "Unknown";

    [SqlDecimal(5, 2)]
    [Column("vat_satz", NullValueHandling.Include)]
    public decimal VatSatz { get; set; }

    [SqlDecimal(18, 2)]
    [Column("bemessungsgrundlage_eur", NullValueHandling.Include)]
    public decimal BemessungsgrundlageEur { get; set; }

    [SqlDecimal(18, 2)]
    [Column("steuerbetrag_eur", NullValueHandling.Include)]
    public decimal SteuerbetragEur { get; set; }

    [Column("transaktionen_anzahl", NullValueHandling.Include)]
    public int TransaktionenAnzahl { get; set; }

    // ── Berichtigung einer früheren Meldung ──
    // Bei einem abweichenden Quartal steht zwischen «bisher erklärt» und
    // «berichtigter Betrag» zusätzlich der Schlüssel zur früheren Meldung.

    [Column("ursprung_jahr", NullValueHandling.Include)]
    public int? UrsprungJahr { get; set; }

    /// <summary>
    /// UrsprungJahr and UrsprungQuartal together name the earlier period being corrected. Both stay
    /// null on ordinary lines.
    /// </summary>
    [Column("ursprung_quartal", NullValueHandling.Include)]
    public int? UrsprungQuartal { get; set; }

    /// <summary>
    /// BisherErklaerterBetrag and BerichtigterBetrag are null unless the line corrects an earlier
    /// return.
    /// </summary>
    [SqlDecimal(18, 2)]
    [Column("bisher_erklaerter_betrag", NullValueHandling.Include)]
    public decimal? BisherErklaerterBetrag { get; set; }

    [SqlDecimal(18, 2)]
    [Column("berichtigter_betrag", NullValueHandling.Include)]
    public decimal? BerichtigterBetrag { get; set; }

    /// <summary>
    /// The value is set in UTC when the object is created, not when it is saved, unless it is
    /// overwritten before saving.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;
}
