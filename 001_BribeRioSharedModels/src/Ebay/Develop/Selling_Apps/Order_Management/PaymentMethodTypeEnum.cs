/*
 * Eight payment method kinds, numbered zero to seven by declaration order; CREDIT_CARD is the
 * default value.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum PaymentMethodTypeEnum
    {
        CREDIT_CARD,
        PAYPAL,
        CASHIER_CHECK,
        PERSONAL_CHECK,
        CASH_ON_PICKUP,
        EFT,
        EBAY,
        ESCROW
    }
}
