/*
 * Tax case assigned to a sale. Unknown (0) is the default, and ManualCheckRequired (9) marks cases
 * needing a manual check.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum TaxCase
    {
        Unknown = 0,

        DomesticGermany = 1,

        DomesticReduced = 2,

        DomesticWithForeignCustomer = 3,

        EuB2BIntraCommunitySupply = 4,

        EuB2C = 5,

        ThirdCountryExport = 6,

        ReverseChargeService = 7,

        SmallBusiness = 8,

        ManualCheckRequired = 9,
    }
}
