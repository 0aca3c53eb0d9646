/*
 * Result of a license check: status, optional error, drift and offline-fallback flags, and license
 * type.
 */
namespace BribeRio.SharedModels.Licensing.Interfaces
{
    public class LicenseCheckResult
    {
        public LicenseStatus Status { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public bool FingerprintDriftDetected { get; set; }
        public bool IsOfflineFallback { get; set; }
        public string LicenseType { get; set; } = string.Empty;
    }
}
