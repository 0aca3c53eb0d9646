/*
 * Two collection methods, INVOICE or NET; an unset value reads as INVOICE.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum CollectionMethodEnum
    {
        INVOICE,
        NET
    }
}
