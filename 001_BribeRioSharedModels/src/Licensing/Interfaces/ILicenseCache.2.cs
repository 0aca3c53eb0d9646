using System.Threading.Tasks;

namespace BribeRio.SharedModels.Licensing.Interfaces
{
    /// <summary>
    /// Lokaler Cache des letzten gültigen Lizenzzustands, damit die Anwendung bei einem
    /// Netz-/Server-Ausfall weiterarbeiten kann.
    /// </summary>
    public interface ILicenseCache
    {
        /// <summary>
        /// LoadAsync returns the entry saved most recently.
        /// </summary>
        Task SaveAsync(CachedLicenseData data);

        /// <summary>
        /// Lädt den letzten gespeicherten Cache-Eintrag.
        /// </summary>
        Task<CachedLicenseData?> LoadAsync();

        /// <summary>
        /// Once the cache is cleared, there is no offline fallback while the server is unreachable.
        /// </summary>
        Task ClearAsync();

        Task<bool> HasValidCacheAsync();
    }
}
