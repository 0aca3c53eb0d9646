namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Von Hand korrigierter Verzugsbeginn einer Rechnung.
/// </summary>
/// <param name="RechnungId">Die Rechnung, zu der der Vermerk gehört.</param>
/// <param name="Tag">Tag, an dem der Verzug begründet wurde.</param>
/// <param name="Grund">Grund des Verzugsbeginns.</param>
/// <param name="Beleg">Beleg zum Verzugsgrund.</param>
/// <param name="Widerrufen">Der Vermerk ist widerrufen.</param>
/// <param name="Am">Zeitpunkt der Erfassung.</param>
/// <param name="Benutzer">Benutzer, der den Vermerk erfasst hat.</param>
/// <param name="Reihenfolge">Laufnummer des Vermerks.</param>
public sealed record VerzugsbeginnVermerk(
	int RechnungId,
	DateTime Tag,
	VerzugsbeginnGrund Grund,
	string Beleg,
	bool Widerrufen,
	DateTime Am,
	Guid Benutzer,
	long Reihenfolge);
