using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Statistik-Auswertungen (Beleg- u. Positionsdaten plattform_taldeto).
    /// Zeitraum: belegdatum zwischen <see cref="StatistikFilter.Von"/> und <see cref="StatistikFilter.Bis"/> (inkl.).
    /// Produktfilter: KontaktRabattgruppe — kommasepariert; Feld leer = ohne Einschränkung.
    /// Umsatz = nettopreis, Marge = gewinn aus Position.
    /// </summary>
    public interface IStatistikAuswertungRepository
    {
        /// <summary>
        /// Key figures for the whole period. Von and Bis are both inclusive, and an empty
        /// KontaktRabattgruppe means no product restriction.
        /// </summary>
        Task<StatisticsDashboardDto> GetDashboardSummaryAsync(StatistikFilter filter, CancellationToken ct = default);

        /// <summary>
        /// Returns one entry per month summing nettopreis. A position with nettopreis 100 adds 100
        /// to the month of its belegdatum.
        /// </summary>
        Task<List<RevenuePeriodDto>> GetRevenueByMonthAsync(StatistikFilter filter, CancellationToken ct = default);

        /// <summary>
        /// Groups by month like revenue but sums gewinn, so a position with nettopreis 100 and
        /// gewinn 30 adds 30 here.
        /// </summary>
        Task<List<MarginPeriodDto>> GetMarginByMonthAsync(StatistikFilter filter, CancellationToken ct = default);

        /// <summary>
        /// top caps how many products are returned, ranked by summed nettopreis.
        /// </summary>
        Task<List<TopProductDto>> GetTopProductsByRevenueAsync(StatistikFilter filter, int top, CancellationToken ct = default);

        /// <summary>
        /// Ranks by summed gewinn instead, so the order can differ from the revenue ranking.
        /// </summary>
        Task<List<TopProductDto>> GetTopProductsByMarginAsync(StatistikFilter filter, int top, CancellationToken ct = default);

        /// <summary>
        /// top caps how many customers are returned, ranked by summed nettopreis within the filter
        /// period.
        /// </summary>
        Task<List<TopCustomerDto>> GetTopCustomersByRevenueAsync(StatistikFilter filter, int top, CancellationToken ct = default);

        /// <summary>
        /// Ranks by summed gewinn, so a customer with high revenue but low margin may drop out.
        /// </summary>
        Task<List<TopCustomerDto>> GetTopCustomersByMarginAsync(StatistikFilter filter, int top, CancellationToken ct = default);

        /// <summary>
        /// Returns figures for one customer, still limited by the filter's period and product
        /// groups.
        /// </summary>
        Task<CustomerAnalyticsDto> GetCustomerAnalyticsAsync(int kundeId, StatistikFilter filter, CancellationToken ct = default);

        /// <summary>
        /// Returns figures for one product, still limited by the filter's period.
        /// </summary>
        Task<ProductAnalyticsDto> GetProductAnalyticsAsync(int produktId, StatistikFilter filter, CancellationToken ct = default);

        /// <summary>
        /// Produkte mit den niedrigsten Verkäufen im Zeitraum.
        /// </summary>
        Task<List<SalesFrequencyDto>> GetSlowMovingProductsAsync(StatistikFilter filter, int top, CancellationToken ct = default);

        /// <summary>
        /// Produkte mit den höchsten Verkäufen im Zeitraum (vgl. <see cref="GetTopProductsByRevenueAsync"/>).
        /// </summary>
        Task<List<SalesFrequencyDto>> GetFastMovingProductsAsync(StatistikFilter filter, int top, CancellationToken ct = default);

        /// <summary>
        /// EK-Preisverlauf (<b>produktpreise_historie</b>) im Zeitraum.
        /// <paramref name="artikelNrFallback"/> deckt den Fall ab, dass Historien-Einträge
        /// die Artikelnr ohne ProduktId tragen.
        /// </summary>
        Task<List<ProductPriceHistoryPointDto>> GetProductPriceHistoryAsync(int firmaId, int produktId, DateTime von, DateTime bis, CancellationToken ct = default, string? artikelNrFallback = null);

        /// <summary>
        /// Zusammenfassung des Preisverlaufs im Zeitraum.
        /// </summary>
        Task<ProductPriceSummaryDto> GetProductPriceSummaryAsync(int firmaId, int produktId, DateTime von, DateTime bis, CancellationToken ct = default);

        /// <summary>
        /// Preisgrenzen-Warnungen (<b>produktpreisgrenzen</b>) eines Produkts.
        /// </summary>
        Task<List<ProductPriceWarningDto>> GetProductPriceWarningsAsync(int firmaId, int produktId, CancellationToken ct = default);

        /// <summary>
        /// «Rabatt-Alarm» — Positionen, deren Rabatt die übergebene Schwelle (Prozent) überschreitet.
        /// </summary>
        Task<List<StatisticWarningDto>> GetDiscountWarningsAsync(StatistikFilter filter, decimal rabattSchwelleProzent, CancellationToken ct = default);

        /// <summary>
        /// Produkt-Verkaufs-Analyse — je Produkt Umsatz/Marge und Verkaufsdaten.
        /// </summary>
        Task<List<ProduktVerkaufsAnalyseDto>> GetProduktVerkaufsAnalyseAsync(ProduktRadarFilter filter, CancellationToken ct = default);

        /// <summary>
        /// Verkaufs-Verlauf eines Produkts im Zeitraum.
        /// <paramref name="artikelNrFallback"/> deckt Einträge ohne ProduktId ab.
        /// </summary>
        Task<List<ProduktVerkaufsDetailDto>> GetProduktVerkaufsVerlaufAsync(int firmaId, int produktId, string artikelNrFallback, DateTime von, DateTime bis, CancellationToken ct = default);

        /// <summary>
        /// Detail-Panel für einen Zeitraum (Tage).
        /// </summary>
        Task<ProduktRadarDetailDto> GetProduktRadarDetailAsync(int firmaId, int produktId, string artikelNr, DateTime bis, int zeitraumTage, CancellationToken ct = default);

        /// <summary>
        /// Gesamt-Kennzahlen eines freien Zeitraums — Umsatz, Kosten und Marge (€/%) in
        /// einem Aufruf.
        /// </summary>
        /// <remarks>
        /// <paramref name="filter"/>.Von/Bis sollten die Monatsgrenzen sein (Von = erster Tag,
        /// 00:00:00 / Bis = letzter Tag, 23:59:59.9999999).
        /// </remarks>
        Task<UmsatzKennzahlenDto> GetUmsatzKennzahlenRangeAsync(StatistikFilter filter, CancellationToken ct = default);
    }
}
