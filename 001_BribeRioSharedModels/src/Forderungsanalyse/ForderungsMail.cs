namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Eine Kommunikationsposition der Forderungsanalyse — die Schnittmenge
/// eingehend/ausgehend.
/// </summary>
public sealed record ForderungsMail
{
    /// <summary>Kennung der Mail.</summary>
    public string Id { get; init; } = "";

    /// <summary>Empfangszeit (Eingang) bzw. Sendezeit (Ausgang).</summary>
    public System.DateTime? Datum { get; init; }

    /// <summary>Betreff der Mail.</summary>
    public string? Betreff { get; init; }

    /// <summary>
    /// Zuordnung der Mail als Klartext; Vorgabe <c>beleg</c>.
    /// </summary>
    public string Zuordnung { get; init; } = "beleg";

    /// <summary>
    /// Mail-Art als Klartext oder <c>null</c>.
    /// </summary>
    public string? Art { get; init; }

    /// <summary>
    /// Nachvollzugs-Status als Klartext oder <c>null</c>.
    /// </summary>
    public string? Status { get; init; }

    /// <summary>Zahl der Anhänge — nur als Zahl, ohne Dateinamen.</summary>
    public int Anhaenge { get; init; }

    /// <summary>
    /// Liste der Hinweise.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Hinweise { get; init; }
        = System.Array.Empty<string>();

    /// <summary>
    /// Textauszug der Mail oder <c>null</c>.
    /// </summary>
    public string? Auszug { get; init; }

    /// <summary>
    /// In der Mail genanntes Datum oder <c>null</c>.
    /// </summary>
    public System.DateTime? GenanntesDatum { get; init; }
}
