/*
 * Marketplace identifiers, mostly one per country code in alphabetical order and numbered from
 * zero, so EBAY_AT is zero and an unset value reads as EBAY_AT.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum MarketplaceIdEnum
    {
        EBAY_AT,
        EBAY_AU,
        EBAY_BE,
        EBAY_CA,
        EBAY_CH,
        EBAY_CN,
        EBAY_CZ,
        EBAY_DE,
        EBAY_DK,
        EBAY_ES,
        EBAY_FI,
        EBAY_FR,
        EBAY_GB,
        EBAY_GR,
        EBAY_HK,
        EBAY_HU,
        EBAY_ID,
        EBAY_IE,
        EBAY_IL,
        EBAY_IN,
        EBAY_IT,
        EBAY_JP,
        EBAY_MY,
        EBAY_NL,
        EBAY_NO,
        EBAY_NZ,
        EBAY_PE,
        EBAY_PH,
        EBAY_PL,
        EBAY_PR,
        EBAY_PT,
        EBAY_RU,
        EBAY_SE,
        EBAY_SG,
        EBAY_TH,
        EBAY_TW,
        EBAY_US,
        EBAY_VN,
        EBAY_ZA,
        /// <summary>
        /// These last two entries break the country-code pattern and follow EBAY_ZA; inserting a
        /// member above them would shift their numbers.
        /// </summary>
        EBAY_HALF_US,
        EBAY_MOTORS_US
    }
}
