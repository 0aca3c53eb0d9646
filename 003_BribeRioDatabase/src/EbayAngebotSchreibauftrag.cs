/*
 * Holds one eBay offer write job as an immutable record; text members default to empty strings and
 * DatenJson to an empty JSON object, so an unset job carries no null there.
 */
namespace BribeRio.Database;

/// <summary>
/// Ein Angebots-Schreibauftrag.
/// </summary>
public sealed record EbayAngebotSchreibauftrag
{
    public Guid Id { get; init; }

    public int ErwarteteVersion { get; init; }

    public string Status { get; init; } = "";

    public string? ItemId { get; init; }

    public int? ProduktId { get; init; }

    public string Titel { get; init; } = "";

    public string Sku { get; init; } = "";

    public string DatenJson { get; init; } = "{}";

    public DateTime? ErstelltUtc { get; init; }

    public bool Ausgeblendet { get; init; }

    public bool NachEbay { get; init; }
}
