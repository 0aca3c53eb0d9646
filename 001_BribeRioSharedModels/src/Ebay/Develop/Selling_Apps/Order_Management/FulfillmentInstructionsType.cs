/*
 * Five kinds of fulfillment instruction; an unset value reads as DIGITAL, the zero member.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum FulfillmentInstructionsType
    {
        DIGITAL,
        PREPARE_FOR_PICKUP,
        SELLER_DEFINED,
        SHIP_TO,
        FULFILLED_BY_EBAY
    }
}
