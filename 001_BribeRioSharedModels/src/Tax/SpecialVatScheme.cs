/*
 * Special VAT scheme; the IOssBopExporter.Scheme property returns one of these.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum SpecialVatScheme
    {
        None = 0,

        OssUnion = 1,

        OssNonUnion = 2,

        Ioss = 3,

        EuSme = 4,
    }
}
