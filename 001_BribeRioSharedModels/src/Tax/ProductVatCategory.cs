/*
 * Product category for looking up a VAT rate. IVatRateProvider.Resolve takes one together with a
 * country code and a tax-point date. Unclassified (0) is the default, and values run consecutively
 * up to OtherService (16).
 */
namespace BribeRio.SharedModels.Tax
{
    public enum ProductVatCategory
    {
        Unclassified = 0,

        StandardGoods = 1,

        Food = 2,

        Books = 3,

        EBooks = 4,

        NewspapersAndPeriodicals = 5,

        PharmaceuticalProducts = 6,

        MedicalEquipment = 7,

        ChildrenClothing = 8,

        PassengerTransport = 9,

        Accommodation = 10,

        RestaurantServices = 11,

        AdmissionToCulturalEvents = 12,

        ElectronicServices = 13,

        TelecommunicationServices = 14,

        BroadcastingServices = 15,

        OtherService = 16,
    }
}
