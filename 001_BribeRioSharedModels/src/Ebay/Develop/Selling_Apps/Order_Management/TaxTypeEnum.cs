/*
 * Thirteen tax and fee kinds, numbered zero to twelve in non-alphabetical order; appending a
 * member keeps the existing numbers, while inserting one shifts them.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum TaxTypeEnum
    {
        STATE_SALES_TAX,
        PROVINCE_SALES_TAX,
        REGION,
        VAT,
        GST,
        ELECTRONIC_RECYCLING_FEE,
        MATTRESS_RECYCLING_FEE,
        ADDITIONAL_FEE,
        BATTERY_RECYCLING_FEE,
        TIRE_RECYCLING_FEE,
        WHITE_GOODS_DISPOSABLE_TAX,
        IMPORT_VAT,
        SST
    }
}
