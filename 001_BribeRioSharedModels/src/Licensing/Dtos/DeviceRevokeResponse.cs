/*
 * Revocation outcome: success flag with optional error code and message.
 */
namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceRevokeResponse
    {
        public bool Success { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
