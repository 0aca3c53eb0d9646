namespace BribeRio.SharedModels.Licensing;

/// <summary>Die lokal zwischengespeicherten Lizenzdaten (ILicenseCache).</summary>
public class CachedLicenseData
{
}

/// <summary>Der Inhalt eines signierten Lizenz-Tokens (ILicenseSignatureValidator.ExtractPayload).</summary>
public class LicenseTokenPayload
{
}
