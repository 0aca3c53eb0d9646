namespace BribeRio.SharedModels.Licensing.Interfaces
{
    /// <summary>
    /// Lizenzschlüssel-Prüfung.
    /// </summary>
    public interface ILicenseSignatureValidator
    {
        /// <summary>True bei gültiger Signatur und nicht abgelaufenem Ablaufdatum.</summary>
        bool Validate(string signedLicenseToken);

        /// <summary>Liest die Nutzlast aus dem Token; null im Fehlerfall.</summary>
        LicenseTokenPayload? ExtractPayload(string signedLicenseToken);
    }
}
