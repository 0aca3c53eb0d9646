/*
 * Classifies OSS supply types with two switches: all five listed types may be reported via the
 * union OSS, but other B2C services do not count toward the threshold, and any unlisted value
 * yields false in both.
 */
namespace BribeRio.SharedModels.Tax
{
    public static class OssSupplyTypeInfo
    {
        public static bool CanBeReportedViaUnionOss(OssSupplyType type) => type switch
        {
            OssSupplyType.Goods => true,
            OssSupplyType.ElectronicService => true,
            OssSupplyType.TelecommunicationService => true,
            OssSupplyType.BroadcastingService => true,
            OssSupplyType.OtherB2CService => true,
            _ => false
        };

        public static bool CountsTowardThreshold(OssSupplyType type) => type switch
        {
            OssSupplyType.Goods => true,
            OssSupplyType.ElectronicService => true,
            OssSupplyType.TelecommunicationService => true,
            OssSupplyType.BroadcastingService => true,
            OssSupplyType.OtherB2CService => false,
            _ => false
        };
    }
}
