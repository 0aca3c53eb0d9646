/*
 * Who owes the tax; Unknown (0) is the default, and None (4) means nobody owes it.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum TaxLiability
    {
        Unknown = 0,

        Supplier = 1,

        Customer = 2,

        MarketplaceDeemedSupplier = 3,

        None = 4,
    }
}
