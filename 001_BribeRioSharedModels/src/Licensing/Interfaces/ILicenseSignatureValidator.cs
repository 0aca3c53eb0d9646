/*
 * Verifies a signed license token string and, as a separate call, extracts its payload.
 */
using BribeRio.SharedModels.Licensing.Dtos;

namespace BribeRio.SharedModels.Licensing.Interfaces;

public interface ILicenseSignatureValidator
{
    bool Validate(string signedLicenseToken);
    LicenseTokenPayload ExtractPayload(string signedLicenseToken);
}
