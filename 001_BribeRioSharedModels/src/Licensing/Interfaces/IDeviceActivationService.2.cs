using System;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Licensing.Interfaces
{
    /// <summary>
    /// Geraeteregistrierung gegen den Lizenzserver.
    /// Registriert dieses Geraet zu einer Lizenz (Server zaehlt Plaetze); bei Ersatz/Neuinstallation ebenso die
    /// Reaktivierung zum bestehenden registrierten Geraet.
    /// </summary>
    public interface IDeviceActivationService
    {
        /// <summary>
        /// The server counts each registration against the licence's device seats, and
        /// LicenseStatus.SeatLimitExceeded reports when they are used up. A replaced or reinstalled
        /// device that is already registered uses ReactivateDeviceAsync instead. ct defaults to
        /// none.
        /// </summary>
        Task<DeviceRegisterResponse> RegisterDeviceAsync(DeviceRegisterRequest request, CancellationToken ct = default);

        /// <summary>
        /// Prüft eine <em>bereits registrierte</em> Geräteregistrierung gegen den Server.
        /// </summary>
        Task<DeviceValidateResponse> ValidateDeviceAsync(DeviceValidateRequest request, CancellationToken ct = default);

        /// <summary>
        /// Reaktiviert ein bereits registriertes Geraet (Ersatz/Neuinstallation).
        /// </summary>
        Task<DeviceReactivateResponse> ReactivateDeviceAsync(DeviceReactivateRequest request, CancellationToken ct = default);

        /// <summary>True wenn bereits eine lokale Geräteregistrierung vorliegt.</summary>
        bool IsDeviceRegistered();

        /// <summary>Eine ggf. lokal bereits gespeicherte Geräteregistrierung.</summary>
        Guid? GetLocalDeviceRegistrationId();

        /// <summary>Übernimmt eine bereits auf dem Server vorhandene Geräteregistrierung.</summary>
        void AdoptDeviceRegistrationId(Guid deviceRegistrationId);
    }
}
