/*
 * A plain holder for optional hardware and operating-system strings; any of the six values may be
 * left null, and nothing here combines them.
 */
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceFingerprintComponents
    {
        public string? MachineName { get; set; }
        public string? OsVersion { get; set; }
        public string? ProcessorId { get; set; }
        public string? DiskSerialNumber { get; set; }
        public string? BiosSerial { get; set; }
        public string? WindowsProductId { get; set; }
    }
}
