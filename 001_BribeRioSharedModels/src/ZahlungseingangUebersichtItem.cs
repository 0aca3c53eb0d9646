
/*
 * Holds one row of the payment overview as a plain class with no table mapping. Beside the payment
 * data it carries document figures such as invoice gross, paid and correction totals, open amount
 * and a status text.
 */
namespace BribeRio.SharedModels
{
    public class ZahlungseingangUebersichtItem
    {
        public int Id { get; set; }

        public string BelegNr { get; set; } = string.Empty;

        public string Bemerkung { get; set; } = string.Empty;

        public decimal Betrag { get; set; }

        public decimal BezahltGesamt { get; set; }

        public int? DokumentId { get; set; }

        public int? EingangbuchId { get; set; }

        public string ErfasstVon { get; set; } = string.Empty;

        public Guid? ErfasstVonUserId { get; set; }

        public DateTime ErstelltAm { get; set; }

        public string ExternalReferenceKey { get; set; } = string.Empty;

        public int? FirmaBankverbindungId { get; set; }

        public bool IstVerrechnung { get; set; }

        public bool IstVollBezahlt { get; set; }

        public decimal KorrekturGesamt { get; set; }

        /// <summary>
        /// Nullable like RechnungBrutto, so a row without an invoice can show no open amount;
        /// nothing here computes it from the totals.
        /// </summary>
        public decimal? OffenerBetrag { get; set; }

        public string Partner { get; set; } = string.Empty;

        /// <summary>
        /// A separate string next to Partner; this class does not derive one from the other.
        /// </summary>
        public string PartnerSuche { get; set; } = string.Empty;

        public int? PaypalKontoId { get; set; }

        public string Quelle { get; set; } = string.Empty;

        public decimal? RechnungBrutto { get; set; }

        public string? Zahlungsart { get; set; }

        public DateTime Zahlungsdatum { get; set; }

        public string ZahlungsStatus { get; set; } = string.Empty;
    }
}
