/*
 * Maps one row of the campaign sessions table to a Postgrest model: one counting session linked to
 * a campaign, an inventory and a storage location, plus the time it was assigned. The session kind
 * is stored as an int and exposed as an enum through a wrapper that is not serialized.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Eine Zaehlsitzung einer Inventur-Kampagne an einem Lagerort.
/// </summary>
[Table("inventur_kampagne_sitzungen")]
public sealed class InventurKampagneSitzung : BaseModel
{
    [PrimaryKey("id")]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("kampagne_id")]
    public int KampagneId { get; set; }

    [Column("inventur_id")]
    public int InventurId { get; set; }

    [Column("lagerort_id")]
    public int LagerortId { get; set; }

    [Column("art")]
    public int ArtInt { get; set; }

    [JsonIgnore]
    public InventurKampagneSitzungArt Art
    {
        // An int with no matching enum member casts to an unnamed value and throws no error.
        get => (InventurKampagneSitzungArt)ArtInt;
        set => ArtInt = (int)value;
    }

    [Column("zugeordnet_am")]
    public DateTime ZugeordnetAm { get; set; }

    /// <summary>
    /// Shallow copy; every member declared here is a value type.
    /// </summary>
    public InventurKampagneSitzung Kopie()
        => (InventurKampagneSitzung)MemberwiseClone();
}
