/*
 * Supabase Postgrest model for the eingangsvorgaenge table, with each property bound to a column
 * by its attribute. Instances are passed to EingangStornoPruefer, which reads Id, FirmaId and
 * Status.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Eingang;

[Table("eingangsvorgaenge")]
public class Eingangsvorgang : BaseModel
{
    /// <summary>
    /// With shouldInsert false, Id is left out of inserts and stays 0 on a new instance.
    /// </summary>
    [PrimaryKey("id", shouldInsert: false)]
    public int Id { get; set; }

    /// <summary>
    /// The checker compares the FirmaId of positions and attachments against this value.
    /// </summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("eingangs_nr")]
    public string EingangsNr { get; set; } = "";

    [Column("eingang_am_utc")]
    public DateTime EingangAmUtc { get; set; } = DateTime.UtcNow;

    [Column("angenommen_von_mitarbeiter_id")]
    public int? AngenommenVonMitarbeiterId { get; set; }

    [Column("absender")]
    public string Absender { get; set; } = "";

    [Column("versanddienstleister")]
    public string Versanddienstleister { get; set; } = "";

    [Column("sendungsnummer")]
    public string Sendungsnummer { get; set; } = "";

    [Column("tatsaechliche_packstuecke")]
    public decimal? TatsaechlichePackstuecke { get; set; }

    [Column("verpackungszustand")]
    public string Verpackungszustand { get; set; } = "";

    [Column("eingangsort")]
    public string Eingangsort { get; set; } = "";

    [Column("aktueller_ablageort")]
    public string AktuellerAblageort { get; set; } = "";

    /// <summary>
    /// Storniert here makes PruefeStorno return BlockiertBereitsStorniert.
    /// </summary>
    [Column("status")]
    public EingangsvorgangStatus Status { get; set; }

    [Column("kunde_id")]
    public int? KundeId { get; set; }

    [Column("ansprechpartner_id")]
    public int? AnsprechpartnerId { get; set; }

    /// <summary>
    /// Unlike most string columns, MbNummer and StornoGrund have no initializer and stay null on
    /// new instances.
    /// </summary>
    [Column("mb_nummer")]
    public string MbNummer { get; set; }

    [Column("notiz")]
    public string Notiz { get; set; } = "";

    [Column("storno_grund")]
    public string StornoGrund { get; set; }

    [Column("storniert_am_utc")]
    public DateTime? StorniertAmUtc { get; set; }

    /// <summary>
    /// These defaults take the time the object is constructed, not the time it is saved.
    /// </summary>
    [Column("erstellt_am_utc")]
    public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

    [Column("geaendert_am_utc")]
    public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

    [Column("row_version")]
    public long RowVersion { get; set; }
}
