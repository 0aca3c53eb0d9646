/*
 * Pickup status result with a success flag, error text, an unknown flag, status and dates kept as
 * plain strings, shipment status lines and a reply text.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Versand
{
    public class PickupStatusResult
    {
        public bool Erfolg { get; set; }
        public string? FehlerMeldung { get; set; }
        public bool Unbekannt { get; set; }
        public string? Status { get; set; }
        public string? Abholdatum { get; set; }
        public string? AbgeholtAm { get; set; }
        public List<string> SendungsStatus { get; set; } = new();
        public string? Rueckmeldung { get; set; }
    }
}
