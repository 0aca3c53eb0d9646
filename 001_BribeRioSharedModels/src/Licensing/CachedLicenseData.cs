namespace BribeRio.SharedModels.Licensing;

/// <summary>Die lokal zwischengespeicherten Lizenzdaten (ILicenseCache).</summary>
public class CachedLicenseData
{
}
