using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels;

public sealed class DuplicateCheckResult
{
    public BelegModel Hit { get; }
    public DuplicateConfidence Confidence { get; }
    public string Reason { get; }   // human-readable: "Belegnummer 4100136401 bereits vorhanden"

    /// <summary>Worauf der Treffer beruht; ohne Angabe keiner der benannten Wege.</summary>
    public DuplicateMatch Match { get; init; }

    public DuplicateCheckResult(BelegModel hit, DuplicateConfidence confidence, string reason)
    {
        Hit        = hit;
        Confidence = confidence;
        Reason     = reason;
    }

    /// <summary>
    /// Returns null rather than an instance, so callers must test the result for null to detect no
    /// duplicate.
    /// </summary>
    public static DuplicateCheckResult None => null!;
}
