/*
 * Order-wide fulfillment progress, with the same three members in the same order as the line item
 * enum.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum OrderFulfillmentStatus
    {
        FULFILLED,
        IN_PROGRESS,
        NOT_STARTED
    }
}
