/*
 * VAT rate kind. Unknown (0) is the default, and Zero and Parking are separate kinds.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum VatRateType
    {
        Unknown = 0,

        Standard = 1,

        Reduced = 2,

        SuperReduced = 3,

        Zero = 4,

        Parking = 5,
    }
}
