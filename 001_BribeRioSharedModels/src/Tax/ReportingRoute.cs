/*
 * Reporting path of a sale, such as German domestic VAT, OSS, IOSS or export. Unknown (0) is the
 * default, and ManualReview (12) comes last.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum ReportingRoute
    {
        Unknown = 0,

        GermanDomesticVat = 1,

        OssUnion = 2,

        DestinationCountryNationalVat = 3,

        IntraCommunitySupply = 4,

        ReverseCharge = 5,

        Export = 6,

        MarketplaceDeemedSupplier = 7,

        EuSmeScheme = 8,

        Ioss = 9,

        NonUnionOss = 10,

        None = 11,

        ManualReview = 12,
    }
}
