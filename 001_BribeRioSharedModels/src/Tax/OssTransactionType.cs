/*
 * OSS transaction kind. Unknown (0) is the default, and Correction (5) marks corrective entries.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssTransactionType
    {
        Unknown = 0,

        GoodsFromMemberStateOfIdentification = 1,

        GoodsFromOtherMemberState = 2,

        Service = 3,

        ServiceFromFixedEstablishment = 4,

        Correction = 5,
    }
}
