/*
 * Four appointment states, numbered implicitly from zero in declaration order.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum AppointmentStatusEnum
    {
        ON_HOLD,
        CONFIRMED,
        CANCELLED,
        FULFILLED
    }
}
