/*
 * Records one deactivation of a device registration for a company and user: who deactivated it,
 * when, why, and the device's name and fingerprint at that moment.
 */
using System;

namespace BribeRio.SharedModels.Licensing.Models
{
    public class DeviceDeactivationHistory
    {
        public long Id { get; set; }
        public Guid DeviceRegistrationId { get; set; }
        public int FirmaId { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// Defaults to UTC construction time unless overwritten.
        /// </summary>
        public DateTime DeactivatedAt { get; set; } = DateTime.UtcNow;
        public string DeactivatedByAdminUserId { get; set; }
        
        public string Reason { get; set; } = string.Empty;
        
        // Store the exact hash before deactivation for historical audits
        public string PreviousFingerprintHash { get; set; } 
        public string MachineDisplayName { get; set; }
        public string Notes { get; set; }
    }
}
