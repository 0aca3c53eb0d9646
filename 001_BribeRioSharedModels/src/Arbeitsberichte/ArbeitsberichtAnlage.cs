/*
 * Carries the data prepared for creating a work report before it is saved. It holds init-only
 * header values plus a read-only list of position snapshots, which the constructor builds once.
 */
using System.Collections.ObjectModel;

namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// Vor dem eigentlichen Speichervorgang vorbereiteter Stammdaten-Snapshot.
/// </summary>
public sealed class ArbeitsberichtAnlage
{
    /// <summary>
    /// Delegates with an empty sequence, so the snapshot list is empty but never null.
    /// </summary>
    public ArbeitsberichtAnlage() : this([]) { }

    public ArbeitsberichtAnlage(IEnumerable<ArbeitsberichtPosition> positionenSnapshot)
    {
        ArgumentNullException.ThrowIfNull(positionenSnapshot);
        // Each position is converted through AusPosition, and the results are copied into a list
        // at once. Later additions to or removals from the source sequence therefore do not change
        // this list, and a null source throws before any conversion.
        PositionenSnapshot = new ReadOnlyCollection<ArbeitsberichtPositionSnapshot>(
            positionenSnapshot
                .Select(ArbeitsberichtPositionSnapshot.AusPosition)
                .ToList());
    }

    public int FirmaId { get; init; }
    public int ReparaturId { get; init; }
    public int? ReparaturLaufkarteId { get; init; }
    public int Generation { get; init; }
    public string Nummer { get; init; } = "";
    public string BerichtQrToken { get; init; } = "";
    public string Titel { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public int? MitarbeiterId { get; init; }
    public string MitarbeiterNameSnapshot { get; init; } = "";
    public IReadOnlyList<ArbeitsberichtPositionSnapshot> PositionenSnapshot { get; }
}
