using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Ein Auftrag an die Zentrale der eBay-Aufträge.
/// </summary>
public sealed record EbayZentraleAuftraegeAuftrag
{
    /// <summary>
    /// As a sealed record, two requests with the same id, filter and count compare equal.
    /// </summary>
    public string? AnfrageId { get; init; }

    /// <summary>
    ///   Nur offene Aufträge.
    /// </summary>
    public bool NurOffene { get; init; }

    /// <summary>
    ///   Wie viele Aufträge — Vorgabe 20.
    /// </summary>
    public int Anzahl { get; init; } = 20;
}
