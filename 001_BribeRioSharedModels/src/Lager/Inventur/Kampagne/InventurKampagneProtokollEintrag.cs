/*
 * Maps one row of the campaign log table to a Postgrest model: the action taken, an optional
 * status change with from and to values, a count, before and after text, a reason and a detail,
 * the acting user with a copy of the name, and the UTC time. The action is stored as an int column
 * and exposed as an enum through a wrapper marked JsonIgnore, so only the int is serialized.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Ein Protokolleintrag einer Inventur-Kampagne.
/// </summary>
[Table("inventur_kampagne_protokoll")]
public sealed class InventurKampagneProtokollEintrag : BaseModel
{
    public const int TextMaximum = 200;
    public const int LangtextMaximum = 1000;

    [PrimaryKey("id")]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("kampagne_id")]
    public int KampagneId { get; set; }

    [Column("aktion")]
    public int AktionInt { get; set; }

    [JsonIgnore]
    public InventurKampagneProtokollAktion Aktion
    {
        // The cast does not check the value, so an int with no matching enum member gives an
        // unnamed enum value and no error.
        get => (InventurKampagneProtokollAktion)AktionInt;
        set => AktionInt = (int)value;
    }

    [Column("von_status")]
    public int? VonStatus { get; set; }

    [Column("nach_status")]
    public int? NachStatus { get; set; }

    [Column("anzahl")]
    public int? Anzahl { get; set; }

    [Column("vorher")]
    public string? Vorher { get; set; }

    [Column("nachher")]
    public string? Nachher { get; set; }

    [Column("begruendung")]
    public string? Begruendung { get; set; }

    [Column("detail")]
    public string? Detail { get; set; }

    /// <summary>
    /// Der Eintrag trägt den Benutzernamen zusätzlich als Momentaufnahme.
    /// </summary>
    [Column("benutzer_id")]
    public Guid? BenutzerId { get; set; }

    /// <summary>
    /// Starts as an empty string, so new entries built in code never carry a null name.
    /// </summary>
    [Column("benutzer_name")]
    public string BenutzerName { get; set; } = "";

    /// <summary>In UTC.</summary>
    [Column("zeitpunkt")]
    public DateTime Zeitpunkt { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy, and the members declared here are only value types and
    /// strings.
    /// </summary>
    public InventurKampagneProtokollEintrag Kopie()
        => (InventurKampagneProtokollEintrag)MemberwiseClone();
}
