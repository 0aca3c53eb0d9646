/*
 * Reactivation outcome: a success flag, the new registration id and token, or an error code and
 * message.
 */
using System;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceReactivateResponse
    {
        public bool Success { get; set; }
        public Guid NewDeviceRegistrationId { get; set; }
        public string? SignedLicenseToken { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
