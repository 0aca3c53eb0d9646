/*
 * Proof-of-delivery result: success and error text, flags for missing configuration, rate limit,
 * not delivered, domestic only and a requested signature, then the delivery time, recipient, place
 * and destination country, and optional signature bytes with their MIME type and date.
 */
namespace BribeRio.SharedModels.Versand
{
    public class ZustellnachweisResult
    {
        public bool Erfolg { get; set; }
        public string? FehlerMeldung { get; set; }
        public bool KonfigurationFehlt { get; set; }
        public bool IstRatenlimit { get; set; }
        public bool NichtZugestellt { get; set; }
        public bool NurInland { get; set; }
        public string? StatusText { get; set; }
        public bool UnterschriftAngefragt { get; set; }
        public System.DateTime? ZugestelltAm { get; set; }
        public string? EmpfaengerName { get; set; }
        public string? EmpfaengerArt { get; set; }
        public string? Zustellort { get; set; }
        public string? Zielland { get; set; }
        public byte[]? Unterschrift { get; set; }
        public string? MimeType { get; set; }
        public System.DateTime? UnterschriftDatum { get; set; }
    }
}
