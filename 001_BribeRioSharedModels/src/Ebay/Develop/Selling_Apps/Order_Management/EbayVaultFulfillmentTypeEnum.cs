/*
 * Three vault fulfillment routes: seller to vault, vault to vault, and vault to buyer.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum EbayVaultFulfillmentTypeEnum
    {
        SELLER_TO_VAULT,
        VAULT_TO_VAULT,
        VAULT_TO_BUYER
    }
}
