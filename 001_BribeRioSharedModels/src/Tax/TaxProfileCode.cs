/*
 * Tax profile codes, from Unknown (0) to ManualCheckRequired (7). They resemble TaxCase but have
 * fewer members.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum TaxProfileCode
    {
        Unknown = 0,

        DomesticGermany = 1,

        EuB2B = 2,

        EuB2C = 3,

        ThirdCountryExport = 4,

        ReverseCharge = 5,

        SmallBusiness = 6,

        ManualCheckRequired = 7,
    }
}
