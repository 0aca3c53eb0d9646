namespace BribeRio.SharedModels;

/// <summary>Der Plan des Bildabgleichs: ein Posten je eingehendem Bild und die Ids der vorhandenen Bilder, die bleiben.</summary>
public sealed class ProduktBildAbgleichPlan
{
    public List<ProduktBildAbgleichPosten> Posten { get; init; } = new();
    public HashSet<int> ZuBehaltendeIds { get; init; } = new();
}
