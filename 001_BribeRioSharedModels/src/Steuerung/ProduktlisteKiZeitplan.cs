using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Interpretierte wiederkehrende Zeitplanung für eine Produktliste.
/// </summary>
public sealed record ProduktlisteKiZeitplan
{
    /// <summary>
    /// Zeitplanvariante.
    /// </summary>
    [JsonPropertyName("rhythmus")]
    public string? Rhythmus { get; init; }

    /// <summary>
    /// Optionale Wochentage.
    /// </summary>
    [JsonPropertyName("wochentage")]
    public IReadOnlyList<string>? Wochentage { get; init; }

    /// <summary>Optionaler Tag im Monat.</summary>
    [JsonPropertyName("monats_tag")]
    public int? MonatsTag { get; init; }

    /// <summary>Lokale Stunde, 0 bis 23.</summary>
    [JsonPropertyName("stunde")]
    public int? Stunde { get; init; }

    /// <summary>Lokale Minute, 0 bis 59.</summary>
    [JsonPropertyName("minute")]
    public int? Minute { get; init; }
}
