/*
 * Maps three Supabase Postgrest tables for eBay listings: listing rows, a log of actions on
 * listings, and per-company tool settings. Column attributes bind properties to columns and
 * PrimaryKey marks each table's key, while the DatenJson properties carry JSON text that defaults
 * to an empty object.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Tabellenzeile <c>public.ebay_angebote</c>.
/// </summary>
[Table("ebay_angebote")]
public sealed class EbayAngebotZeileModel : BaseModel
{
    /// <summary>
    /// PrimaryKey without the insert flag, so the Postgrest client leaves id out of inserts and
    /// only uses it to address existing rows.
    /// </summary>
    [PrimaryKey("id")]
    public Guid Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("item_id")]
    public string ItemId { get; set; }

    [Column("status")]
    public string Status { get; set; } = "";

    /// <summary>
    /// Nullable, so a listing row can exist without a product link.
    /// </summary>
    [Column("produkt_id")]
    public int? ProduktId { get; set; }

    [Column("titel")]
    public string Titel { get; set; } = "";

    [Column("sku")]
    public string Sku { get; set; } = "";

    [Column("daten_json")]
    public string DatenJson { get; set; } = "{}";

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; }

    /// <summary>
    /// Nullable timestamp; null means no hide time is recorded for the row.
    /// </summary>
    [Column("ausgeblendet_utc")]
    public DateTime? AusgeblendetUtc { get; set; }

    [Column("version")]
    public int Version { get; set; }

    [Column("erstellt_utc")]
    public DateTime ErstelltUtc { get; set; }

    [Column("arbeitsplatz")]
    public string Arbeitsplatz { get; set; }

    /// <summary>
    /// Nullable like AusgeblendetUtc, so rows without this time are stored with null.
    /// </summary>
    [Column("abbild_utc")]
    public DateTime? AbbildUtc { get; set; }
}

/// <summary>
/// Tabellenzeile <c>public.ebay_angebote_protokoll</c>.
/// </summary>
[Table("ebay_angebote_protokoll")]
public sealed class EbayAngebotProtokollModel : BaseModel
{
    /// <summary>
    /// Same insert rule as the listing key: id is not sent when a log row is inserted.
    /// </summary>
    [PrimaryKey("id")]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("zeit_utc")]
    public DateTime ZeitUtc { get; set; }

    /// <summary>
    /// Nullable, so a log entry can be written without pointing at a listing row, with ItemId and
    /// Titel as the other references.
    /// </summary>
    [Column("angebot_id")]
    public Guid? AngebotId { get; set; }

    [Column("item_id")]
    public string ItemId { get; set; }

    [Column("titel")]
    public string Titel { get; set; }

    [Column("aktion")]
    public string Aktion { get; set; } = "";

    /// <summary>
    /// Plain bool, so a log row read without this column comes back as false.
    /// </summary>
    [Column("erfolg")]
    public bool Erfolg { get; set; }

    [Column("meldungen")]
    public string Meldungen { get; set; }

    [Column("ergebnis")]
    public string Ergebnis { get; set; } = "";

    [Column("benutzer")]
    public string Benutzer { get; set; }

    [Column("arbeitsplatz")]
    public string Arbeitsplatz { get; set; }

    [Column("herkunft")]
    public string Herkunft { get; set; }
}

/// <summary>
/// Tabellenzeile <c>public.ebay_werkzeug_einstellungen</c>: je Firma eine.
/// </summary>
[Table("ebay_werkzeug_einstellungen")]
public sealed class EbayWerkzeugEinstellungenModel : BaseModel
{
    /// <summary>
    /// The true flag makes the client send firma_id on insert, because the company number itself is
    /// the key.
    /// </summary>
    [PrimaryKey("firma_id", true)]
    public int FirmaId { get; set; }

    [Column("version")]
    public int Version { get; set; }

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; }

    /// <summary>
    /// Nullable; stays null until a time is written.
    /// </summary>
    [Column("letzter_abgleich_utc")]
    public DateTime? LetzterAbgleichUtc { get; set; }

    [Column("daten_json")]
    public string DatenJson { get; set; } = "{}";
}
