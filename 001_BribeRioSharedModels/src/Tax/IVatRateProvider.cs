using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Zugriff auf die hinterlegten Umsatzsteuersätze. Die zugrunde liegende
    /// Datenquelle bleibt austauschbar.
    /// </summary>
    public interface IVatRateProvider
    {
        /// <summary>
        /// The rate depends on country, product category and tax point date together, because rates
        /// change over time and differ by category.
        /// </summary>
        VatRateLookupResult Resolve(string countryIso2, ProductVatCategory category, DateTime taxPointDate);

        /// <summary>
        /// Lists every stored rule for one country, for inspection apart from a dated lookup.
        /// </summary>
        IReadOnlyList<VatRateRule> ForCountry(string countryIso2);

        /// <summary>
        /// Number of stored rules across all countries.
        /// </summary>
        int Count { get; }
    }
}
