/*
 * Request body naming one registration and FirmaId to revoke, a reason string, plus optional admin
 * id and notes.
 */
using System;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    public class DeviceRevokeRequest
    {
        public Guid DeviceRegistrationId { get; set; }
        public int FirmaId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string? RevokedByAdminUserId { get; set; }
        public string? Notes { get; set; }
    }
}
