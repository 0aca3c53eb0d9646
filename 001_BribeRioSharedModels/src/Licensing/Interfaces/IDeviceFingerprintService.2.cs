using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Licensing.Interfaces
{
    /// <summary>
    /// Geräteidentifikation.
    /// </summary>
    public interface IDeviceFingerprintService
    {
        /// <summary>Lowercase hex SHA-256 einer stabilen/normalisierten Komponente.</summary>
        string ComputeFingerprintHash();

        /// <summary>
        /// Die rohen Komponenten, aus denen der Fingerabdruck besteht.
        /// </summary>
        DeviceFingerprintComponents GetComponents();

        /// <summary>Menschenlesbarer Rechnername für die Geräteliste.</summary>
        string GetMachineDisplayName();
    }
}
