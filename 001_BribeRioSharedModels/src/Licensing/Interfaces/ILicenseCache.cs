/*
 * Asynchronous store for license data; LoadAsync may return null, so callers need a path for an
 * empty cache.
 */
namespace BribeRio.SharedModels.Licensing.Interfaces;

public interface ILicenseCache
{
    Task SaveAsync(CachedLicenseData data);
    Task<CachedLicenseData?> LoadAsync();
    Task ClearAsync();
    Task<bool> HasValidCacheAsync();
}
