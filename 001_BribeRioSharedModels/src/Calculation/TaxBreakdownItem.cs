
/*
 * Holds one tax bucket of a document: category and rate with their gross, net and VAT totals, plus
 * an optional exemption reason and legal note.
 */
namespace BribeRio.SharedModels.Calculation
{
    public class TaxBreakdownItem
    {
        public TaxCategory Category { get; set; }

        public decimal TaxRate { get; set; }

        public decimal TotalGrossAmount { get; set; }

        public decimal TotalNetAmount { get; set; }

        public decimal TotalVatAmount { get; set; }

        public string? TaxExemptionReason { get; set; }

        public string? LegalNote { get; set; }
    }
}
