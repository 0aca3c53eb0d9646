/*
 * Four ways an item was sold, with AUCTION first and numbering from zero.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum SoldFormatEnum
    {
        AUCTION,
        FIXED_PRICE,
        OTHER,
        SECOND_CHANCE_OFFER
    }
}
