/*
 * Line item fulfillment progress; an unset value reads as FULFILLED, because that member is zero.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum LineItemFulfillmentStatusEnum
    {
        FULFILLED,
        IN_PROGRESS,
        NOT_STARTED
    }
}
