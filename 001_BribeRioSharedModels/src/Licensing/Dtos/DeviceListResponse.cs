/*
 * Data shapes for a device listing: DeviceListResponse carries a success flag, two counts and an
 * array of DeviceListItem rows, each describing one registration with its user, machine, versions,
 * active flag and timestamps. ActiveCount and MaxAllowed are set independently; nothing here ties
 * them to Devices.Length.
 */
using System;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceListItem
    {
        public Guid DeviceRegistrationId { get; set; }
        public Guid UserId { get; set; }
        public string UserDisplayName { get; set; } = string.Empty;
        public string MachineDisplayName { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public DateTime ActivatedAt { get; set; }
        public DateTime LastSeenAt { get; set; }
        /// <summary>
        /// Null while the device has not been revoked; RevokedReason is likewise optional.
        /// </summary>
        public DateTime? RevokedAt { get; set; }
        public string? RevokedReason { get; set; }
    }

    public class DeviceListResponse
    {
        public bool Success { get; set; }
        public int ActiveCount { get; set; }
        public int MaxAllowed { get; set; }
        /// <summary>
        /// Starts as an empty array, so a response with no rows still enumerates without a null
        /// check.
        /// </summary>
        public DeviceListItem[] Devices { get; set; } = Array.Empty<DeviceListItem>();
    }
}
