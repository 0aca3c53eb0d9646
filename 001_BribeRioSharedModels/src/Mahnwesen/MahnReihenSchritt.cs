namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Der nächste Schritt der Mahnreihe: die Stufe (null ohne weitere Stufe), wie es um sie steht
/// und ab wann sie ausführbar ist bzw. bis wann eine Frist läuft.
/// </summary>
public sealed record MahnReihenSchritt(MahnRegel? Stufe, MahnReihenLage Lage, DateTime? Ab = null);
