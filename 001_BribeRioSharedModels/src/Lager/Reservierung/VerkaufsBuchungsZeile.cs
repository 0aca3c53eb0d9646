namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Eine Zeile, die der Verkaufs-Buchungsschritt als normalen Bestandsposten bucht.
/// Die Menge ist <see cref="LagerMenge"/>, die Bestandsmenge in Lagerbestandseinheiten.
/// </summary>
public sealed record VerkaufsBuchungsZeile(int ProduktId, int LagerMenge, string QuellSchluessel);
