/*
 * Three payment states; unlike the order payment enum, it has no refund members.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum PaymentStatusEnum
    {
        FAILED,
        PAID,
        PENDING
    }
}
