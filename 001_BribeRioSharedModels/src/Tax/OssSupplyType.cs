/*
 * Kind of OSS supply. Unknown (0) is the default; values 1 to 9 cover goods and several service
 * kinds, including a general Services value at 9.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssSupplyType
    {
        Unknown = 0,

        Goods = 1,

        ElectronicService = 2,

        TelecommunicationService = 3,

        BroadcastingService = 4,

        OtherB2CService = 5,
        Accommodation = 6,
        DigitalServices = 7,
        PassengerTransport = 8,
        Services = 9,
    }
}
