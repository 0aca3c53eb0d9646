/*
 * Answers statistics queries by loading raw position rows for one company and a date window, then
 * handing them to static in-memory aggregation routines that build the result DTOs. Most queries
 * follow one path: Zeitraum turns the filter into a date range, LadeFuerFilterAsync loads the rows
 * with the flag set to false, and a StatistikInMemoryAuswertung method aggregates them. Customer
 * and product analytics instead clone the filter, set the id, filter the rows themselves and
 * compute their figures inline. Price warnings chain through price summary and price history down
 * to the loader, so every query reaches Supabase through the one shared loader.
 */
using BribeRio.Database.SupabaseRepository;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SupabaseRepository;

/// <summary>
/// Statistik-Auswertung ohne SQL-Server.
/// Lädt rohe Positionszeilen aus Supabase und aggregiert sie identisch
/// zum SQL-Repository (<see cref="StatistikInMemoryAuswertung"/>).
/// </summary>
public sealed class SupabaseStatistikAuswertungRepository : IStatistikAuswertungRepository
{
    private readonly DatabaseSupabase _db;
    /// <summary>
    /// Created once in the constructor from the same database object and used by every query.
    /// </summary>
    private readonly SupabaseStatistikDokumentLoader _loader;

    public SupabaseStatistikAuswertungRepository(DatabaseSupabase db)
    {
        // A null database throws before the loader is built, so the loader never wraps a null.
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _loader = new SupabaseStatistikDokumentLoader(db);
    }

    public async Task<StatisticsDashboardDto> GetDashboardSummaryAsync(StatistikFilter filter, CancellationToken ct = default)
    {
        // The dashboard ignores the filter's dates and always covers 1 January of the current year
        // through today; only FirmaId is taken from the filter.
        var fensterVon = new DateTime(DateTime.Today.Year, 1, 1);
        var bis = DateTime.Today;
        var zeilen = await _loader.LadePositionenAsync(filter.FirmaId, fensterVon, bis, false, ct);
        // Invoices are loaded for the whole company with no date range and passed to the summary
        // alongside the windowed rows.
        var rechnungen = await _loader.LadeRechnungenAsync(filter.FirmaId, ct);
        return StatistikInMemoryAuswertung.DashboardSummary(zeilen, filter.FirmaId, rechnungen);
    }

    public async Task<List<RevenuePeriodDto>> GetRevenueByMonthAsync(StatistikFilter filter, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.UmsatzProMonat(zeilen, filter);
    }

    public async Task<List<MarginPeriodDto>> GetMarginByMonthAsync(StatistikFilter filter, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.MargeProMonat(zeilen, filter);
    }

    public async Task<List<TopProductDto>> GetTopProductsByRevenueAsync(StatistikFilter filter, int top, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        // The last argument selects the ranking measure: false ranks by revenue here, while the
        // margin variant below passes true.
        return StatistikInMemoryAuswertung.TopProdukte(zeilen, filter, top, false);
    }

    public async Task<List<TopProductDto>> GetTopProductsByMarginAsync(StatistikFilter filter, int top, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.TopProdukte(zeilen, filter, top, true);
    }

    public async Task<List<TopCustomerDto>> GetTopCustomersByRevenueAsync(StatistikFilter filter, int top, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        // As with products, false ranks customers by revenue and the margin variant passes true.
        return StatistikInMemoryAuswertung.TopKunden(zeilen, filter, top, false);
    }

    public async Task<List<TopCustomerDto>> GetTopCustomersByMarginAsync(StatistikFilter filter, int top, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.TopKunden(zeilen, filter, top, true);
    }

    public async Task<CustomerAnalyticsDto?> GetCustomerAnalyticsAsync(int kundeId, StatistikFilter filter, CancellationToken ct = default)
    {
        // The copy keeps the caller's filter unchanged when KundeId is overwritten.
        var f = Clone(filter);
        f.KundeId = kundeId;
        var (von, bis) = Zeitraum(f);
        // The load call receives only company, date range and a flag, so Filter is applied here
        // with the cloned filter that carries the customer id.
        var zeilen = StatistikInMemoryAuswertung.Filter(await LadeFuerFilterAsync(f.FirmaId, von, bis, false, ct), f).ToList();
        // No matching rows yields null rather than a DTO full of zeros.
        if (zeilen.Count == 0)
            return null;

        var umsatz = zeilen.Sum(z => z.EffektivNetto());
        // Receipts are distinct DokumentId values, so several positions on one document count
        // once; for example, 6 rows on 2 documents with 300 net revenue give an average basket of
        // 150.
        var anz = zeilen.Select(z => z.DokumentId).Distinct().Count();
        return new CustomerAnalyticsDto
        {
            KundeId = kundeId,
            AnzahlBelege = anz,
            UmsatzNetto = umsatz,
            MargeNetto = zeilen.Any(z => z.EffektivMarge().HasValue)
                ? zeilen.Sum(z => z.EffektivMarge().GetValueOrDefault()) : null,
            ErsterKauf = zeilen.Min(z => z.Rechnungsdatum),
            LetzterKauf = zeilen.Max(z => z.Rechnungsdatum),
            DurchschnittsWarenkorbNetto = anz > 0 ? umsatz / anz : 0m,
            MeistgekaufteProdukte = StatistikInMemoryAuswertung.TopProdukte(zeilen, f, 5, false)
        };
    }

    public async Task<ProductAnalyticsDto?> GetProductAnalyticsAsync(int produktId, StatistikFilter filter, CancellationToken ct = default)
    {
        // Cloned for the same reason as in customer analytics, here so ProduktId can be
        // overwritten.
        var f = Clone(filter);
        f.ProduktId = produktId;
        var (von, bis) = Zeitraum(f);
        var zeilen = StatistikInMemoryAuswertung.Filter(await LadeFuerFilterAsync(f.FirmaId, von, bis, false, ct), f).ToList();
        if (zeilen.Count == 0)
            return null;

        var menge = zeilen.Sum(z => z.EffektivMenge());
        var umsatz = zeilen.Sum(z => z.EffektivNetto());
        // Margin is null only when no row has one; otherwise rows without a margin add 0.
        decimal? marge = zeilen.Any(z => z.EffektivMarge().HasValue)
            ? zeilen.Sum(z => z.EffektivMarge().GetValueOrDefault()) : null;
        // Only revenue from rows that have a margin is used as the base for the percentage; margin
        // 30 on 100 such revenue plus 50 revenue without purchase price gives 30%, not 20%.
        var umsatzMitEk = zeilen.Where(z => z.EffektivMarge().HasValue).Sum(z => z.EffektivNetto());
        // Minimum and maximum unit price use only rows with positive Vorzeichen and are null when
        // there are none.
        var normal = zeilen.Where(z => z.Vorzeichen > 0).ToList();
        var erster = zeilen.Min(z => z.Rechnungsdatum);
        var letzter = zeilen.Max(z => z.Rechnungsdatum);
        var tagesSet = zeilen.Select(z => z.Rechnungsdatum.Date).Distinct().Count();
        // The span between first and last sale is divided by the gaps between distinct sale days;
        // sales on the 1st, 11th and 21st give 20 / 2 = 10 days, and a single sale day gives null.
        double? tageZw = tagesSet > 1 ? (letzter - erster).TotalDays / (tagesSet - 1) : null;

        return new ProductAnalyticsDto
        {
            ProduktId = produktId,
            ArtikelNr = zeilen.Select(z => z.ArtikelNrSnapshot).FirstOrDefault() ?? "",
            Bezeichnung = zeilen.Select(z => z.BezeichnungSnapshot).FirstOrDefault() ?? "",
            VerkaufteMenge = menge,
            AnzahlPositionen = zeilen.Count,
            UmsatzNetto = umsatz,
            MargeNetto = marge,
            MargeProzent = marge.HasValue && umsatzMitEk != 0 ? marge.Value / umsatzMitEk * 100m : null,
            DurchschnittspreisNetto = menge != 0 ? umsatz / menge : null,
            MinPreisNetto = normal.Count > 0 ? normal.Min(z => z.EinzelpreisNetto) : null,
            MaxPreisNetto = normal.Count > 0 ? normal.Max(z => z.EinzelpreisNetto) : null,
            LetzterVerkauf = letzter,
            DurchschnittTageZwischenVerkaeufen = tageZw,
            PositionenOhneEk = zeilen.Count(z => !z.ZeileEk.HasValue)
        };
    }

    public async Task<List<SalesFrequencyDto>> GetSlowMovingProductsAsync(StatistikFilter filter, int top, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        // True requests the slow-moving ordering; the fast-moving query passes false.
        return StatistikInMemoryAuswertung.Verkaufsfrequenz(zeilen, filter, top, true);
    }

    public async Task<List<SalesFrequencyDto>> GetFastMovingProductsAsync(StatistikFilter filter, int top, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.Verkaufsfrequenz(zeilen, filter, top, false);
    }

    public async Task<List<ProductPriceHistoryPointDto>> GetProductPriceHistoryAsync(
        int firmaId, int produktId, DateTime von, DateTime bis,
        CancellationToken ct = default, string? artikelNrFallback = null)
    {
        // Loads the company's rows for the given range without Zeitraum; selecting the product,
        // with the article-number fallback, happens inside PreisHistorie.
        var zeilen = await _loader.LadePositionenAsync(firmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.PreisHistorie(zeilen, firmaId, produktId, von, bis, artikelNrFallback);
    }

    public async Task<ProductPriceSummaryDto?> GetProductPriceSummaryAsync(
        int firmaId, int produktId, DateTime von, DateTime bis, CancellationToken ct = default)
    {
        // The token is passed positionally as the fifth argument, so the article-number fallback
        // stays null, and the summary gets an empty name.
        var historie = await GetProductPriceHistoryAsync(firmaId, produktId, von, bis, ct);
        return ProductPriceCalculator.BerechneSummary(produktId, "", historie);
    }

    public async Task<List<ProductPriceWarningDto>> GetProductPriceWarningsAsync(int firmaId, int produktId, CancellationToken ct = default)
    {
        // Warnings always use a fixed 365-day window ending today, whatever range the caller uses
        // elsewhere.
        var bis = DateTime.Today;
        var von = bis.AddDays(-365);
        var summary = await GetProductPriceSummaryAsync(firmaId, produktId, von, bis, ct);
        return ProductPriceCalculator.BerechneWarnungen(summary);
    }

    public async Task<List<StatisticWarningDto>> GetDiscountWarningsAsync(StatistikFilter filter, decimal rabattSchwelleProzent, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.RabattWarnungen(zeilen, filter, rabattSchwelleProzent);
    }

    public async Task<List<ProduktVerkaufsAnalyseDto>> GetProduktVerkaufsAnalyseAsync(ProduktRadarFilter filter, CancellationToken ct = default)
    {
        // The window comes from VonFenster and BisDatum instead of Zeitraum, and this is the one
        // query where the caller's MitProforma decides the loader flag.
        var zeilen = await _loader.LadePositionenAsync(filter.FirmaId, filter.VonFenster, filter.BisDatum, filter.MitProforma, ct);
        return StatistikInMemoryAuswertung.ProduktRadarAnalyse(zeilen, filter);
    }

    public async Task<List<ProduktVerkaufsDetailDto>> GetProduktVerkaufsVerlaufAsync(
        int firmaId, int produktId, string? artikelNrFallback,
        DateTime von, DateTime bis, CancellationToken ct = default)
    {
        var zeilen = await _loader.LadePositionenAsync(firmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.ProduktVerlaufMonatlich(zeilen, firmaId, produktId, artikelNrFallback, von, bis);
    }

    public async Task<ProduktRadarDetailDto?> GetProduktRadarDetailAsync(
        int firmaId, int produktId, string? artikelNr, DateTime bis, int zeitraumTage, CancellationToken ct = default)
    {
        var detailVon = ProduktRadarAggregation.DetailVon(bis);
        // Math.Max keeps at least a one-day customer window; with bis on 31 March and 30 days,
        // kundenVon is 2 March.
        var kundenVon = bis.Date.AddDays(-Math.Max(1, zeitraumTage) + 1);
        // The earlier of the two starts is used, so one load covers both the detail window and the
        // customer window.
        if (kundenVon < detailVon)
            detailVon = kundenVon;

        var zeilen = await _loader.LadePositionenAsync(firmaId, detailVon, bis, false, ct);
        return StatistikInMemoryAuswertung.ProduktRadarDetail(zeilen, firmaId, produktId, artikelNr, bis, zeitraumTage);
    }

    public async Task<UmsatzKennzahlenDto?> GetUmsatzKennzahlenRangeAsync(StatistikFilter filter, CancellationToken ct = default)
    {
        var (von, bis) = Zeitraum(filter);
        var zeilen = await LadeFuerFilterAsync(filter.FirmaId, von, bis, false, ct);
        return StatistikInMemoryAuswertung.UmsatzKennzahlen(zeilen, filter);
    }

    /// <summary>
    /// Passes its arguments straight to the loader; the filter-based queries call it with false.
    /// </summary>
    private Task<List<StatistikPositionZeile>> LadeFuerFilterAsync(int firmaId, DateTime von, DateTime bis, bool proforma, CancellationToken ct) =>
        _loader.LadePositionenAsync(firmaId, von, bis, proforma, ct);

    /// <summary>
    /// Both dates are cut to midnight; a missing end becomes today and a missing start becomes one
    /// year before the end.
    /// </summary>
    private static (DateTime von, DateTime bis) Zeitraum(StatistikFilter f)
    {
        var bis = f.BisDatum?.Date ?? DateTime.Today;
        var von = f.VonDatum?.Date ?? bis.AddYears(-1);
        // An inverted range is not swapped but replaced: Von 1 June with Bis 1 March gives 1 March
        // of the previous year to 1 March.
        if (von > bis)
            von = bis.AddYears(-1);
        return (von, bis);
    }

    /// <summary>
    /// Only the eight properties listed are copied into the new filter; any others keep their
    /// defaults.
    /// </summary>
    private static StatistikFilter Clone(StatistikFilter f) => new()
    {
        FirmaId = f.FirmaId,
        VonDatum = f.VonDatum,
        BisDatum = f.BisDatum,
        KundeId = f.KundeId,
        ProduktId = f.ProduktId,
        Kategorie = f.Kategorie,
        DokumentArt = f.DokumentArt,
        BenutzerId = f.BenutzerId
    };
}
