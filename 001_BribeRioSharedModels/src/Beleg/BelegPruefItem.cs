namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Eine Zeile der Belegprüfung: ein geprüftes Feld oder ein Check.
/// </summary>
public sealed class BelegPruefItem
{
    public string Feld { get; init; } = string.Empty;
    public string Titel { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to `Erkannt`, the first enum member, when not set.
    /// </summary>
    public BelegPruefStatus Status { get; init; }
    /// <summary>
    /// Optional explanation; null when there is nothing to add.
    /// </summary>
    public string? Detail { get; init; }
}
