using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels;

/// <summary>
/// Stabiler Schlüssel für Geschäfts-Cachekeys.
/// Schlüsselteile werden normiert: getrimmt, Unicode-Normal-Form C, invariant groß geschrieben
/// und erneut Normal-Form C.
/// </summary>
public static class PdfBusinessKey
{
    private const string VersionPrefix = "v1:";

    private static string Normalize(string value)
    {
        string nfc = value.Trim().Normalize(NormalizationForm.FormC);
        // Upper-casing can leave the text outside form C, so it is normalised a second time.
        return nfc.ToUpperInvariant().Normalize(NormalizationForm.FormC);
    }
}
