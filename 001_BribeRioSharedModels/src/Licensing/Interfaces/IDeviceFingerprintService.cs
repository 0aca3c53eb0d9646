/*
 * Computes a machine fingerprint hash, exposes the components behind it and supplies a display
 * name.
 */
using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Licensing.Interfaces;

public interface IDeviceFingerprintService
{
    string ComputeFingerprintHash();
    DeviceFingerprintComponents GetComponents();
    string GetMachineDisplayName();
}
