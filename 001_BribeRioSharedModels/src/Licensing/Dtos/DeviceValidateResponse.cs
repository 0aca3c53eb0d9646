/*
 * Validation outcome: validity, an optional refreshed token with expiries, a drift flag, active
 * and maximum device counts, license type and error details.
 */
using System;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceValidateResponse
    {
        public bool IsValid { get; set; }
        public string? SignedLicenseToken { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public DateTime? LicenseExpiresAt { get; set; }
        public bool FingerprintDriftDetected { get; set; }
        public int ActiveDeviceCount { get; set; }
        /// <summary>
        /// Both counts are plain ints; this type enforces no relation between them.
        /// </summary>
        public int MaxDeviceCount { get; set; }
        public string LicenseType { get; set; } = string.Empty;
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
