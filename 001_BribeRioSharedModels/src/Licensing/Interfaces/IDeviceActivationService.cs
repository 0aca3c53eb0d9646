/*
 * Contract for device activation: three asynchronous calls (register, validate, reactivate) that
 * take request DTOs and an optional cancellation token, plus synchronous members that read, adopt
 * or drop a locally held registration ID.
 */
using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Licensing.Interfaces;

public interface IDeviceActivationService
{
    Task<DeviceRegisterResponse> RegisterDeviceAsync(DeviceRegisterRequest request, CancellationToken ct = default);
    Task<DeviceValidateResponse> ValidateDeviceAsync(DeviceValidateRequest request, CancellationToken ct = default);
    Task<DeviceReactivateResponse> ReactivateDeviceAsync(DeviceReactivateRequest request, CancellationToken ct = default);
    bool IsDeviceRegistered();
    /// <summary>
    /// The return type is nullable, so callers must handle the case where no ID is held locally.
    /// </summary>
    Guid? GetLocalDeviceRegistrationId();
    void AdoptDeviceRegistrationId(Guid deviceRegistrationId);
    void ForgetDeviceRegistrationId();
}
