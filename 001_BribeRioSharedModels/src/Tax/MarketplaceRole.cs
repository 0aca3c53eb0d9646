namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Rolle, in der eine Lieferung erfolgt.
    /// </summary>
    public enum MarketplaceRole
    {
        /// <summary>
        /// Zero marks a role not yet determined, so an unset value never passes as a real role.
        /// </summary>
        Unknown = 0,

        SellerIsSupplier = 1,

        MarketplaceDeemedSupplier = 2,
    }
}
