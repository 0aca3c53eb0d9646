/*
 * Carries the saved order's id, new version and position ids after a change.
 */
namespace BribeRio.SharedModels.Einkauf;

/// <summary>Ergebnis einer gespeicherten Bestellaenderung.</summary>
public sealed record EinkaufVorgangGespeichert(
    int Id,
    int Version,
    IReadOnlyList<int> PositionIds)
{
    public bool Rueckfall { get; init; }
}
