/*
 * Five order payment states; FAILED is zero, so an unset value reads as FAILED.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum OrderPaymentStatusEnum
    {
        FAILED,
        FULLY_REFUNDED,
        PAID,
        PARTIALLY_REFUNDED,
        PENDING
    }
}
