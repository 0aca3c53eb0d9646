/*
 * Holds the eBay token: read it as nullable, upsert it, and delete it either by model, which
 * returns a bool, or by id.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Das eBay-Zugangstoken der Firma.
/// </summary>
public interface IEbayAuthTokenRepository
{
    Task<eBayAuthTokenModel?> GetEbayAuthTokenAsync();
    Task<eBayAuthTokenModel> UpsertEbayAuthTokenAsync(eBayAuthTokenModel token);
    Task<bool> DeleteEbayAuthTokenAsync(eBayAuthTokenModel token);
    Task DeleteAsync(int tokenId);
}
