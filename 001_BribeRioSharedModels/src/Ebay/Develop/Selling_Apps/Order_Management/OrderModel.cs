/*
 * Plain data classes shaped like the order JSON, so a deserializer can fill them by matching
 * property names; none holds logic. Dates and money stay strings, so callers parse them
 * themselves. The buyer's registration address and each ship-to contact share the ExtendedContact
 * shape, and tax amounts sit per line item in EbayCollectAndRemitTaxes, apart from the order-level
 * EbayCollectAndRemitTax flag.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    // Eine eBay-Bestellung (Sell Fulfillment API, Order) mit den Teilen, die gelesen werden.

    public class OrderModel
    {
        public string OrderId { get; set; }
        /// <summary>
        /// A string, not a DateTime, so any date comparison needs parsing first.
        /// </summary>
        public string CreationDate { get; set; }
        public bool EbayCollectAndRemitTax { get; set; }
        public Buyer Buyer { get; set; }
        public PricingSummary PricingSummary { get; set; }
        public CancelStatus CancelStatus { get; set; }
        /// <summary>
        /// No initializer, so this and LineItems are null unless the source data fills them.
        /// </summary>
        public List<FulfillmentStartInstruction> FulfillmentStartInstructions { get; set; }
        public List<LineItem> LineItems { get; set; }
    }

    public class LineItem
    {
        public string Title { get; set; }
        public ItemLocation ItemLocation { get; set; }
        public List<EbayCollectAndRemitTax> EbayCollectAndRemitTaxes { get; set; }
    }

    public class Amount
    {
        /// <summary>
        /// The amount as text next to its Currency; it has to be parsed before any arithmetic.
        /// </summary>
        public string Value { get; set; }
        public string Currency { get; set; }
    }

    public class EbayCollectAndRemitTax
    {
        public Amount Amount { get; set; }
        public TaxTypeEnum TaxType { get; set; }
        public EbayTaxReference EbayReference { get; set; }
    }

    public class EbayTaxReference
    {
        public string Value { get; set; }
    }

    public class Buyer
    {
        public string Username { get; set; }
        public ExtendedContact BuyerRegistrationAddress { get; set; }
    }

    public class ExtendedContact
    {
        public string FullName { get; set; }
        public ContactAddress ContactAddress { get; set; }
    }

    public class ContactAddress
    {
        public string AddressLine1 { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public CountryCodeEnum CountryCode { get; set; }
    }

    public class PricingSummary
    {
        public Amount Total { get; set; }
    }

    public class CancelStatus
    {
        public string CancelledDate { get; set; }
    }

    public class FulfillmentStartInstruction
    {
        public ShippingStep ShippingStep { get; set; }
    }

    public class ShippingStep
    {
        public ExtendedContact ShipTo { get; set; }
    }

    public class ItemLocation
    {
        public string Location { get; set; }
        public string PostalCode { get; set; }
        public CountryCodeEnum CountryCode { get; set; }
    }
}
