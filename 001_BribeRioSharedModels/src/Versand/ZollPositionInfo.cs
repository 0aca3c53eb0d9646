/*
 * Holds one goods line for a parcel's customs data: source position id, description, HS code,
 * origin, quantity, net unit value and unit weight.
 */
namespace BribeRio.SharedModels.Versand;

/// <summary>Eine Warenzeile für die Zollangaben eines Pakets.</summary>
public class ZollPositionInfo
{
    public int ShipmentPositionId { get; set; }
    public string Beschreibung { get; set; } = "";
    public string HsCode { get; set; } = "";
    public string Ursprungsland { get; set; } = "";
    public int Menge { get; set; }
    public decimal EinzelwertNetto { get; set; }
    public decimal EinzelgewichtKg { get; set; }
}
