/*
 * Maps one row of the ebay_angebotsvorlagen table for the Supabase Postgrest client, binding each
 * property to a column through its Column attribute; the two constants are the keyword values for
 * the herkunft column.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Ebay;

/// <summary>Tabellenzeile <c>public.ebay_angebotsvorlagen</c>.</summary>
[Table("ebay_angebotsvorlagen")]
public sealed class EbayAngebotsvorlageModel : BaseModel
{
    /// <summary>
    /// Default for Herkunft, so a row built in code without setting its origin is stored as mensch.
    /// </summary>
    public const string HerkunftMensch = "mensch";   // Schlüsselwort

    public const string HerkunftIhreKi = "ihre_ki";  // Schlüsselwort

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("id")]
    public Guid Id { get; set; }

    [Column("name")]
    public string Name { get; set; } = "";

    [Column("name_schluessel")]
    public string NameSchluessel { get; set; } = "";

    /// <summary>
    /// Holds JSON as text; the "{}" default gives a fresh row an empty JSON object instead of null.
    /// </summary>
    [Column("daten_json")]
    public string DatenJson { get; set; } = "{}";

    [Column("version")]
    public int Version { get; set; }

    /// <summary>
    /// Together with Bestaetigt = true, a new row starts as mensch and confirmed unless both
    /// properties are set.
    /// </summary>
    [Column("herkunft")]
    public string Herkunft { get; set; } = HerkunftMensch;

    [Column("bestaetigt")]
    public bool Bestaetigt { get; set; } = true;

    [Column("erstellt_utc")]
    public DateTime ErstelltUtc { get; set; }

    [Column("erstellt_von")]
    public string ErstelltVon { get; set; }

    [Column("geaendert_utc")]
    public DateTime GeaendertUtc { get; set; }

    [Column("geaendert_von")]
    public string GeaendertVon { get; set; }
}
