/*
 * Licensed is member 0, so an uninitialized LicenseStatus reads as Licensed.
 */
namespace BribeRio.SharedModels.Licensing.Interfaces;

public enum LicenseStatus
{
    Licensed,
    LicensedOffline,
    DeviceNotRegistered,
    Expired,
    Revoked,
    SeatLimitExceeded,
    Unlicensed,
    GracePeriodExpired,
}
