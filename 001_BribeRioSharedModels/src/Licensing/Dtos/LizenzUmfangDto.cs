using System;

namespace BribeRio.SharedModels.Licensing.Dtos
{
    /// <summary>Der Umfang der Lizenz mit Tarif und Preisen, wie ihn die Anzeige zeigt.</summary>
    public class LizenzUmfangDto
    {
        public string LicenseType { get; set; } = string.Empty;
        public string Anzeigename { get; set; } = string.Empty;
        public int MaxBenutzer { get; set; }
        public int MaxDevices { get; set; }
        public int AktiveGeraete { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public decimal GrundpreisMonatlich { get; set; }
        public int InklusiveBenutzer { get; set; }
        public decimal PreisJeWeiteremBenutzer { get; set; }
        /// <summary>
        /// Waehrung is "EUR" unless it is set, and the price fields carry no currency of their own.
        /// </summary>
        public string Waehrung { get; set; } = "EUR";
        public bool IstIndividuell { get; set; }
    }
}
