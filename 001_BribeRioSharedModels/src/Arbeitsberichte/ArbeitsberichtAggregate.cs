/*
 * Bundles one report header with its positions, QS details and notes, and each part defaults to an
 * empty instance or list.
 */
namespace BribeRio.SharedModels.Arbeitsberichte;

public sealed class ArbeitsberichtAggregate
{
    public Arbeitsbericht Kopf { get; init; } = new();
    public IReadOnlyList<ArbeitsberichtPosition> Positionen { get; init; } = [];
    public ArbeitsberichtQsDetails QsDetails { get; init; } = new();
    public IReadOnlyList<ArbeitsberichtNotiz> Notizen { get; init; } = [];
}
