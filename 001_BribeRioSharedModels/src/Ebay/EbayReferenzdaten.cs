/*
 * Maps two Supabase Postgrest tables of per-company eBay reference data: manufacturer rows with a
 * schluessel, a name and a JSON payload, and category memory rows that hold JSON per schluessel.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Ebay;

/// <summary>Tabellenzeile <c>public.ebay_hersteller</c>.</summary>
[Table("ebay_hersteller")]
public sealed class EbayHerstellerModel : BaseModel
{
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("schluessel")]
    public string Schluessel { get; set; } = "";

    [Column("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// JSON kept as text; the "{}" default gives a new row an empty object rather than null.
    /// </summary>
    [Column("daten_json")]
    public string DatenJson { get; set; } = "{}";

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; }

    /// <summary>
    /// Only manufacturer rows carry a version; category memory rows keep a change time but no
    /// version.
    /// </summary>
    [Column("version")]
    public int Version { get; set; }
}

/// <summary>Tabellenzeile <c>public.ebay_kategorie_gedaechtnis</c>.</summary>
[Table("ebay_kategorie_gedaechtnis")]
public sealed class EbayKategorieGedaechtnisModel : BaseModel
{
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("schluessel")]
    public string Schluessel { get; set; } = "";

    /// <summary>
    /// Same "{}" default as the manufacturer payload, so an unset row still holds valid JSON.
    /// </summary>
    [Column("daten_json")]
    public string DatenJson { get; set; } = "{}";

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; }
}
