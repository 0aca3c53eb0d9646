/*
 * Refund states; FAILED is zero and is therefore the default value.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum RefundStatusEnum
    {
        FAILED,
        PENDING,
        REFUNDED
    }
}
