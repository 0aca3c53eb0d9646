namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Ergebnis eines Schreibgangs gegen die Datenbank.
/// </summary>
public sealed record ForderungsSchreibergebnis<T>(
    /// <summary>Art.</summary>
    ForderungsSchreibart Art,
    /// <summary>Stand.</summary>
    T Stand) where T : class
{
    /// <summary>Grund, warum der Gang abgewiesen wurde.</summary>
    public string? Grund { get; init; }
}
