namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Eingabe für das Lesen eines Bankabrufs.
/// </summary>
public sealed record BankabrufZeigen
{
    /// <summary>
    /// Höchstlänge des ZugangId-Schlüssels.
    /// </summary>
    public const int HoechstZeichen = 128;

    /// <summary>
    /// An unset key arrives as an empty string, not null.
    /// </summary>
    public string ZugangId { get; init; } = "";

    public string? ProduktId { get; init; }
}
