/*
 * Captures an eBay listing row's identity, status, version and timestamps as an immutable record,
 * so two snapshots compare by value. Von copies each field of the row model one-to-one.
 */
using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database;

/// <summary>
/// Der optimistische Stand einer Angebotszeile als Record mit Wertgleichheit.
/// </summary>
public sealed record EbayAngebotStand(
    Guid Id,
    int FirmaId,
    string Status,
    string ItemId,
    int Version,
    DateTime GeaendertUtc,
    DateTime? AusgeblendetUtc,
    DateTime ErstelltUtc,
    DateTime? AbbildUtc = null)
{
    public static EbayAngebotStand Von(EbayAngebotZeileModel z) => new(
        z.Id, z.FirmaId, z.Status, z.ItemId, z.Version,
        z.GeaendertUtc, z.AusgeblendetUtc, z.ErstelltUtc, z.AbbildUtc);
}
