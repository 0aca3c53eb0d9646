// Druckdaten eines Arbeitsberichts: die belegte Nummer und der QR-Token.
namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// Value equality: two instances match only when Nummer and QrToken are both equal.
/// </summary>
public sealed record ArbeitsberichtDruckdaten(string Nummer, string QrToken);
