/*
 * Maps one row of the oss_konfiguration table through Supabase Postgrest attributes, keeping
 * registrations, threshold state and establishments as raw JSON strings. New instances start with
 * procedure "OssUnion", the current schema version and the UTC construction time.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Die gespeicherten OSS-Angaben eines Mandanten: Verfahren, Registrierungen, Schwellenstand und Niederlassungen.
/// </summary>
[Table("oss_konfiguration")]
public class OssKonfiguration : BaseModel
{
    /// <summary>
    /// Version des Speicherformats, mit der neue Einträge angelegt werden.
    /// </summary>
    public const int AktuelleSchemaVersion = 1;

    /// <summary>
    /// false tells Postgrest not to send Id on insert, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("verfahren")]
    public string Verfahren { get; set; } = "OssUnion";

    [Column("oss_aktiv")]
    public bool OssAktiv { get; set; }

    [Column("registrierungen_json")]
    public string? RegistrierungenJson { get; set; }

    [Column("schwellenstand_json")]
    public string? SchwellenstandJson { get; set; }

    [Column("niederlassungen_json")]
    public string? NiederlassungenJson { get; set; }

    [Column("schema_version")]
    public int SchemaVersion { get; set; } = AktuelleSchemaVersion;

    /// <summary>
    /// Defaults to construction time in UTC; values read from the table overwrite it.
    /// </summary>
    [Column("geaendert_am")]
    public DateTime GeaendertAm { get; set; } = DateTime.UtcNow;

    [Column("geaendert_von")]
    public string? GeaendertVon { get; set; }
}
