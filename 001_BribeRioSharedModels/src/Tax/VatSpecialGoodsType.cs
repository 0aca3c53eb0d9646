/*
 * Special goods class for VAT. Unknown (0) is the default, and Normal (1) covers ordinary goods.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum VatSpecialGoodsType
    {
        Unknown = 0,

        Normal = 1,

        NewMeansOfTransport = 2,

        InstalledGoods = 3,

        MarginScheme = 4,

        ExciseGoods = 5,
    }
}
