using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Licensing.Interfaces
{
    /// <summary>
    /// Lizenzprüfung gegen den Lizenzserver.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Returns LicensedOffline when the server was unreachable and the cached state was used.
        /// </summary>
        Task<LicenseCheckResult> CheckLicenseAsync(CancellationToken ct = default);

        /// <summary>
        /// Erneute Prüfung im Hintergrund.
        /// </summary>
        Task<LicenseCheckResult> BackgroundRevalidateAsync(CancellationToken ct = default);

        LicenseStatus GetCurrentStatus();
    }
}
