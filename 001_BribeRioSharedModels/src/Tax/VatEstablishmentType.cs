/*
 * Kind of VAT establishment; Unknown (0) is the default value.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum VatEstablishmentType
    {
        Unknown = 0,

        HeadOffice = 1,

        FixedEstablishment = 2,

        GoodsWarehouse = 3,

        OtherGoodsFacility = 4,
    }
}
