namespace BribeRio.SharedModels.Befunde;

/// <summary>
/// Ein zurückgestellter Befund: wann und von wem, warum, bis wann (yyyy-MM-dd, optional) und zu
/// welchem Stand des Befunds.
/// </summary>
public sealed record Zurueckstellung
{
    public string? Am { get; init; }
    public string? Von { get; init; }
    public string? Grund { get; init; }
    public string? Bis { get; init; }
    public string? Stand { get; init; }
}

/// <summary>Die Datei der Zurückstellungen ist leer oder beschädigt und wird nicht überschrieben.</summary>
public sealed class ZurueckstellungenDefektException(string message, Exception? innerException)
    : IOException(message, innerException);
