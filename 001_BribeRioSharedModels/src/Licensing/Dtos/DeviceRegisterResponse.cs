/*
 * Registration outcome: on success a registration id, optional signed token with its expiry, and a
 * license type; otherwise error code and message.
 */
using System;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceRegisterResponse
    {
        public bool Success { get; set; }
        public Guid DeviceRegistrationId { get; set; }
        public string? SignedLicenseToken { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public string? Zugang { get; set; }
        /// <summary>
        /// Defaults to an empty string, not null, when never assigned.
        /// </summary>
        public string LicenseType { get; set; } = string.Empty;
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
