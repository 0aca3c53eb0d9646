namespace BribeRio.SharedModels.Ai;

/// <summary>
/// Treffer einer fuzzy Kundensuche.
/// </summary>
public sealed record CustomerNameMatch<T>(
    T Value,
    double Score,
    string DisplayName,
    int StableId);
