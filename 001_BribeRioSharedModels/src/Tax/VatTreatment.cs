/*
 * VAT treatment of a supply. Unknown (0) is the default, and MarginScheme and Differential are
 * distinct members at 6 and 7.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum VatTreatment
    {
        Unknown = 0,

        Taxable = 1,

        ExemptWithCredit = 2,

        ExemptWithoutCredit = 3,

        NotTaxable = 4,

        SmallBusinessNoVat = 5,

        MarginScheme = 6,
        Differential = 7,
    }
}
