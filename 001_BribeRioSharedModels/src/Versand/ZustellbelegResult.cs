/*
 * Delivery receipt result with success, error, missing-configuration and unavailable flags. Pdf
 * defaults to an empty array rather than null.
 */
namespace BribeRio.SharedModels.Versand
{
    public class ZustellbelegResult
    {
        public bool Erfolg { get; set; }
        public string? FehlerMeldung { get; set; }
        public bool KonfigurationFehlt { get; set; }
        public bool NichtVerfuegbar { get; set; }
        public byte[] Pdf { get; set; } = System.Array.Empty<byte>();
    }
}
