using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Position der Inventur-Kampagne, soweit für die Bewertung gebraucht.
/// </summary>
[Table("inventur_positionen")]
public sealed class InventurPositionBewertung : BaseModel
{
    [PrimaryKey("id")]
    public int Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("inventur_id")]
    public int InventurId { get; set; }

    [Column("produkt_id")]
    public int ProduktId { get; set; }

    /// <summary>
    /// Gebuchter Netto-EK je Stück, als <c>NUMERIC(18,4)</c>.
    /// </summary>
    [Column("ek_netto_gebucht")]
    [SqlDecimal(18, 4)]
    public decimal? EkNettoGebucht { get; set; }

    /// <summary>
    /// A shallow copy. All mapped members are value types, so the copy is independent of the
    /// original.
    /// </summary>
    public InventurPositionBewertung Kopie() => (InventurPositionBewertung)MemberwiseClone();
}
