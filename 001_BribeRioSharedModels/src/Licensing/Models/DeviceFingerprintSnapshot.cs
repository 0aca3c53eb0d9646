/*
 * Captures one reading of a device's machine, OS and hardware identifiers for a device
 * registration, with their fingerprint hash and matched/total component counts.
 */
using System;

namespace BribeRio.SharedModels.Licensing.Models
{
    public class DeviceFingerprintSnapshot
    {
        public long Id { get; set; }
        public Guid DeviceRegistrationId { get; set; }
        /// <summary>
        /// Starts empty, while the component strings start null.
        /// </summary>
        public string FingerprintHash { get; set; } = string.Empty;
        
        // Raw components
        public string MachineName { get; set; }
        public string OsVersion { get; set; }
        public string ProcessorId { get; set; }
        public string DiskSerialNumber { get; set; }
        public string BiosSerial { get; set; }
        public string WindowsProductId { get; set; }
        
        public int ComponentsMatched { get; set; }
        public int ComponentsTotal { get; set; }
        
        /// <summary>
        /// Defaults to UTC construction time unless overwritten.
        /// </summary>
        public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
    }
}
