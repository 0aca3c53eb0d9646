/*
 * Maps three Supabase Postgrest tables to model classes: stored eBay records (ebay_datensaetze),
 * fetch status rows (ebay_abrufstand) and a log of eBay actions (ebay_aktionen). Each class
 * extends BaseModel and binds its properties to snake_case columns through Table, Column and
 * PrimaryKey attributes. All three carry firma_id and bereich columns. Their timestamp defaults
 * are taken from the UTC clock when the instance is created.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Gemeinsames, entwicklerneutrales Postgrest-Modell für eBay-Datensätze.
/// </summary>
[Table("ebay_datensaetze")]
public sealed class EbayDatensatzModel : BaseModel
{
    /// <summary>
    /// Passing false keeps id out of inserts, so the database must assign it; a new instance holds
    /// 0 in memory.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("bereich")]
    public string Bereich { get; set; } = "";

    [Column("schluessel")]
    public string Schluessel { get; set; } = "";

    /// <summary>
    /// These text columns have no default, unlike Bereich and Schluessel, so they stay null unless
    /// set.
    /// </summary>
    [Column("titel")]
    public string Titel { get; set; }

    [Column("status")]
    public string Status { get; set; }

    [Column("datum_utc")]
    public DateTime? DatumUtc { get; set; }

    /// <summary>
    /// Nullable so a missing amount stays null rather than being read as 0.
    /// </summary>
    [Column("betrag")]
    public decimal? Betrag { get; set; }

    [Column("waehrung")]
    public string Waehrung { get; set; }

    [Column("bezug")]
    public string Bezug { get; set; }

    [Column("kunde")]
    public string Kunde { get; set; }

    /// <summary>
    /// Holds raw JSON text, not a parsed object; it defaults to the empty JSON object "{}" instead
    /// of null.
    /// </summary>
    [Column("daten_json")]
    public string DatenJson { get; set; } = "{}";

    [Column("version")]
    public int Version { get; set; }

    /// <summary>
    /// Both stamps default to the moment the instance is constructed, not the moment it is saved.
    /// </summary>
    [Column("abgerufen_utc")]
    public DateTime AbgerufenUtc { get; set; } = DateTime.UtcNow;

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Gemeinsames, entwicklerneutrales Postgrest-Modell für den eBay-Abrufstand.
/// </summary>
[Table("ebay_abrufstand")]
public sealed class EbayAbrufstandModel : BaseModel
{
    /// <summary>
    /// Same rule as the record id: excluded from inserts and left to the database.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("bereich")]
    public string Bereich { get; set; } = "";

    [Column("beginn_utc")]
    public DateTime? BeginnUtc { get; set; }

    [Column("ende_utc")]
    public DateTime? EndeUtc { get; set; }

    [Column("erfolg")]
    public bool Erfolg { get; set; }

    [Column("anzahl")]
    public int Anzahl { get; set; }

    [Column("fortsetzung")]
    public string Fortsetzung { get; set; }

    [Column("fehler")]
    public string Fehler { get; set; }

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Gemeinsames, entwicklerneutrales Postgrest-Modell für das eBay-Aktionsprotokoll.
/// </summary>
[Table("ebay_aktionen")]
public sealed class EbayAktionModel : BaseModel
{
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    /// <summary>
    /// Defaults to the UTC construction time of the log entry object.
    /// </summary>
    [Column("zeit_utc")]
    public DateTime ZeitUtc { get; set; } = DateTime.UtcNow;

    [Column("bereich")]
    public string Bereich { get; set; } = "";

    [Column("aktion")]
    public string Aktion { get; set; } = "";

    [Column("ziel")]
    public string Ziel { get; set; }

    [Column("risiko")]
    public string Risiko { get; set; } = "";

    [Column("erfolg")]
    public bool Erfolg { get; set; }

    [Column("ergebnis")]
    public string Ergebnis { get; set; } = "";

    [Column("meldungen")]
    public string Meldungen { get; set; }

    [Column("benutzer")]
    public string Benutzer { get; set; }

    [Column("quelle")]
    public string Quelle { get; set; } = "";

    /// <summary>
    /// Unlike DatenJson it has no default, so it stays null when no arguments are given.
    /// </summary>
    [Column("argumente_json")]
    public string ArgumenteJson { get; set; }

    [Column("user_id")]
    public Guid? UserId { get; set; }
}
