/*
 * Checks the license either directly or as a background revalidation, each returning a
 * LicenseCheckResult, and reports the current status synchronously.
 */
using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Licensing.Interfaces;

public interface ILicenseService
{
    Task<LicenseCheckResult> CheckLicenseAsync(CancellationToken ct = default);
    Task<LicenseCheckResult> BackgroundRevalidateAsync(CancellationToken ct = default);
    LicenseStatus GetCurrentStatus();
}
