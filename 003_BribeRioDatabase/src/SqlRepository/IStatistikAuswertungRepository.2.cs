/*
 * Declares the async aggregation queries over the statistic position table, and each call accepts
 * an optional cancellation token. Most methods take a StatistikFilter. The price and product radar
 * methods instead take an explicit company id, product id and date bounds. The members are grouped
 * into a dashboard summary, monthly series, top lists, per-customer and per-product analyses,
 * price history and warnings, and product radar queries.
 */
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Aggregierte Auswertungen auf <c>dbo.StatistikPosition</c>.
/// </summary>
public interface IStatistikAuswertungRepository
{
    Task<StatisticsDashboardDto> GetDashboardSummaryAsync(StatistikFilter filter, CancellationToken ct = default);

    Task<List<RevenuePeriodDto>> GetRevenueByMonthAsync(StatistikFilter filter, CancellationToken ct = default);
    Task<List<MarginPeriodDto>> GetMarginByMonthAsync(StatistikFilter filter, CancellationToken ct = default);

    /// <summary>
    /// The top argument bounds how many entries come back, and each pair ranks either by revenue or
    /// by margin.
    /// </summary>
    Task<List<TopProductDto>> GetTopProductsByRevenueAsync(StatistikFilter filter, int top, CancellationToken ct = default);
    Task<List<TopProductDto>> GetTopProductsByMarginAsync(StatistikFilter filter, int top, CancellationToken ct = default);
    Task<List<TopCustomerDto>> GetTopCustomersByRevenueAsync(StatistikFilter filter, int top, CancellationToken ct = default);
    Task<List<TopCustomerDto>> GetTopCustomersByMarginAsync(StatistikFilter filter, int top, CancellationToken ct = default);

    Task<CustomerAnalyticsDto> GetCustomerAnalyticsAsync(int kundeId, StatistikFilter filter, CancellationToken ct = default);
    Task<ProductAnalyticsDto> GetProductAnalyticsAsync(int produktId, StatistikFilter filter, CancellationToken ct = default);

    /// <summary>
    /// Slow and fast movers share SalesFrequencyDto, so callers tell them apart only by the method
    /// they called.
    /// </summary>
    Task<List<SalesFrequencyDto>> GetSlowMovingProductsAsync(StatistikFilter filter, int top, CancellationToken ct = default);
    Task<List<SalesFrequencyDto>> GetFastMovingProductsAsync(StatistikFilter filter, int top, CancellationToken ct = default);

    /// <summary>
    /// artikelNrFallback comes after the cancellation token, so passing it needs a named argument
    /// or an explicit token.
    /// </summary>
    Task<List<ProductPriceHistoryPointDto>> GetProductPriceHistoryAsync(
        int firmaId, int produktId, DateTime von, DateTime bis, CancellationToken ct = default,
        string? artikelNrFallback = null);

    Task<ProductPriceSummaryDto> GetProductPriceSummaryAsync(
        int firmaId, int produktId, DateTime von, DateTime bis, CancellationToken ct = default);

    Task<List<ProductPriceWarningDto>> GetProductPriceWarningsAsync(int firmaId, int produktId, CancellationToken ct = default);

    /// <summary>
    /// rabattSchwelleProzent is a percentage threshold given next to the filter.
    /// </summary>
    Task<List<StatisticWarningDto>> GetDiscountWarningsAsync(
        StatistikFilter filter, decimal rabattSchwelleProzent, CancellationToken ct = default);

    // --- Produkt-Radar ---

    Task<List<ProduktVerkaufsAnalyseDto>> GetProduktVerkaufsAnalyseAsync(
        ProduktRadarFilter filter, CancellationToken ct = default);

    /// <summary>
    /// Unlike the price history, the article number fallback is required here and precedes the date
    /// range.
    /// </summary>
    Task<List<ProduktVerkaufsDetailDto>> GetProduktVerkaufsVerlaufAsync(
        int firmaId, int produktId, string artikelNrFallback, DateTime von, DateTime bis, CancellationToken ct = default);

    /// <summary>
    /// The window is given as an end date plus a number of days rather than a from/to pair.
    /// </summary>
    Task<ProduktRadarDetailDto> GetProduktRadarDetailAsync(
        int firmaId, int produktId, string artikelNr, DateTime bis, int zeitraumTage, CancellationToken ct = default);

    Task<UmsatzKennzahlenDto> GetUmsatzKennzahlenRangeAsync(StatistikFilter filter, CancellationToken ct = default);
}
