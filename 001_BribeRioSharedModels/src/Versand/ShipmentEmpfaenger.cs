namespace BribeRio.SharedModels.Versand;

/// <summary>Empfänger einer Sendung.</summary>
public class ShipmentEmpfaenger
{
}
