// Filter für die Arbeitsberichtsliste: Suchtext, Status, Mitarbeiter und Zeitraum.
namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// Every criterion is init-only, so a filter cannot change after construction.
/// </summary>
public sealed class ArbeitsberichtFilter
{
    public string? Suchtext { get; init; }
    public ArbeitsberichtStatus? Status { get; init; }
    public int? MitarbeiterId { get; init; }
    public DateTime? VonUtc { get; init; }
    public DateTime? BisUtc { get; init; }

    // Standard: erledigte Berichte werden ausgeblendet.
    public bool ErledigteEinschliessen { get; init; }
}
