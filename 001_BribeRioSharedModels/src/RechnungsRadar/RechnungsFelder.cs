/*
 * Header fields read from one invoice; each is nullable and set only at initialization.
 */
namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>Die erkannten Kopffelder einer Rechnung.</summary>
public sealed class RechnungsFelder
{
    public string? Lieferant { get; init; }
    public string? RechnungsNr { get; init; }
    public DateTime? RechnungsDatum { get; init; }
    public decimal? Betrag { get; init; }
    public string? Waehrung { get; init; }
}
