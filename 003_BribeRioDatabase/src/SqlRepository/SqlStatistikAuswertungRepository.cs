/*
 * Reads sales statistics for one firm from SQL Server and turns them into DTOs for dashboards,
 * monthly tables, top lists, customer and product details, price histories, discount hints and the
 * product radar. Each method that queries gets a fresh connection from the injected factory, runs
 * one or more parameterized commands and disposes everything before it returns, so no state is
 * kept between calls. Most filtered queries take their WHERE clause from BuildWhere, which adds
 * its parameters to the same command while the SQL text is interpolated, so callers append further
 * conditions with AND. Margin percentages are computed in C# from the summed margin and the net
 * revenue of positions that carry a purchase price. Price points go to ProductPriceCalculator and
 * radar time series go to ProduktRadarAggregation.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Statistik;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Server-Implementierung der Statistik-Auswertung.
    /// Alle KPIs laufen gegen <c>vw_StatistikPositionEffektiv</c> und werden mit expliziten
    /// CASE-Summen aggregiert.
    ///
    /// <para>Datums-Konvention: <c>≥ Von AND ≤ Bis</c> (beide Grenzen inklusive).</para>
    ///
    /// <para>Die Preis-Historie (<see cref="GetProductPriceHistoryAsync"/>) liest direkt aus
    /// <c>statistik_position</c> (NETTO-Preise).
    /// Produktpreisverwaltung: <see cref="GetProductPriceSummaryAsync"/> / <see cref="GetProductPriceWarningsAsync"/>.</para>
    /// </summary>
    public sealed class SqlStatistikAuswertungRepository : IStatistikAuswertungRepository
    {
        /// <summary>
        /// Interpolated into most aggregating queries, while a few query texts spell the same view
        /// out literally, so a rename has to touch both forms.
        /// </summary>
        private const string ViewName = "dbo.vw_StatistikPositionEffektiv";

        /// <summary>
        /// Called once per query method. Each method opens the returned connection and disposes it
        /// through await using, so the factory must hand out a new, unopened connection on every
        /// call and gives up ownership of it.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;

        /// <summary>
        /// A null factory is rejected here, so no method has to check for it later.
        /// </summary>
        public SqlStatistikAuswertungRepository(Func<SqlConnection> connectionFactory)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        // ------------------------------------------------- Dashboard / Überschrift ---

        public async Task<StatisticsDashboardDto> GetDashboardSummaryAsync(StatistikFilter filter,
            CancellationToken ct = default)
        {
            // Stays all zero when a reader returns no row, so callers always get an object and
            // never null.
            var dto = new StatisticsDashboardDto();
            var today = DateTime.Today;
            // Six days back plus today gives a seven-day window; with today as a Friday, the
            // window starts on the Saturday before.
            var wk = today.AddDays(-6);
            // Month and year starts are midnight of the first day, so the month and year sums
            // include every row dated from that day on.
            var mAb = new DateTime(today.Year, today.Month, 1);
            var yAb = new DateTime(today.Year, 1, 1);

            // Both dashboard commands run one after the other on this one connection, and each
            // reader is disposed at the end of its block before the next command is created.
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            // Umsatz + Marge in einem Durchlauf
            using (var cmd = con.CreateCommand())
            {
                // One pass over the view fills all eight figures through conditional sums. The
                // revenue sums use ELSE 0, but the margin sums have no ELSE, so a period whose
                // rows all lack a margin stays NULL and DecN turns it into null instead of 0. The
                // lower bounds have no upper limit, so rows dated after today also count in week,
                // month and year.
                cmd.CommandText = @"
SELECT
    SUM(CASE WHEN e.rechnungsdatum  = @heute   THEN e.effektiv_netto ELSE 0 END) AS u_heute,
    SUM(CASE WHEN e.rechnungsdatum >= @wocheAb THEN e.effektiv_netto ELSE 0 END) AS u_woche,
    SUM(CASE WHEN e.rechnungsdatum >= @monatAb THEN e.effektiv_netto ELSE 0 END) AS u_monat,
    SUM(CASE WHEN e.rechnungsdatum >= @jahrAb  THEN e.effektiv_netto ELSE 0 END) AS u_jahr,
    SUM(CASE WHEN e.rechnungsdatum  = @heute   THEN e.effektiv_marge END) AS m_heute,
    SUM(CASE WHEN e.rechnungsdatum >= @wocheAb THEN e.effektiv_marge END) AS m_woche,
    SUM(CASE WHEN e.rechnungsdatum >= @monatAb THEN e.effektiv_marge END) AS m_monat,
    SUM(CASE WHEN e.rechnungsdatum >= @jahrAb  THEN e.effektiv_marge END) AS m_jahr
FROM dbo.vw_StatistikPositionEffektiv e
WHERE e.firma_id = @firmaId;";
                // Only the firm is filtered here; no other StatistikFilter setting reaches the
                // dashboard query.
                cmd.Parameters.AddWithValue("@firmaId", filter.FirmaId);
                cmd.Parameters.AddWithValue("@heute", today);
                cmd.Parameters.AddWithValue("@wocheAb", wk);
                cmd.Parameters.AddWithValue("@monatAb", mAb);
                cmd.Parameters.AddWithValue("@jahrAb", yAb);

                using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    // SUM over zero matching rows is NULL, and Dec turns that into 0 for a firm
                    // with no sales.
                    dto.UmsatzHeute = Dec(r, 0);
                    dto.UmsatzWoche = Dec(r, 1);
                    dto.UmsatzMonat = Dec(r, 2);
                    dto.UmsatzJahr = Dec(r, 3);
                    dto.MargeHeute = DecN(r, 4);
                    dto.MargeWoche = DecN(r, 5);
                    dto.MargeMonat = DecN(r, 6);
                    dto.MargeJahr = DecN(r, 7);
                }
            }

            // Offene / bezahlte Rechnungen (mit offenem Betrag)
            using (var cmd = con.CreateCommand())
            {
                // Reads dbo.Dokumente directly instead of the view, with no date limit, so the
                // counts cover every invoice of the firm. A missing Bezahlt flag counts as open,
                // and a missing Brutto adds 0 to the open amount.
                cmd.CommandText = @"
SELECT
    SUM(CASE WHEN ISNULL(Bezahlt,0) = 0 THEN 1 ELSE 0 END) AS offen,
    SUM(CASE WHEN ISNULL(Bezahlt,0) = 1 THEN 1 ELSE 0 END) AS bezahlt,
    SUM(CASE WHEN ISNULL(Bezahlt,0) = 0 THEN ISNULL(Brutto,0) ELSE 0 END) AS offen_betrag
FROM dbo.Dokumente
WHERE firma_id = @firmaId AND DokumentTyp = N'Rechnung';";
                cmd.Parameters.AddWithValue("@firmaId", filter.FirmaId);

                using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    // The counts arrive as SUM results and go through Int, which converts whatever
                    // integer type SQL Server returns.
                    dto.OffeneRechnungen = Int(r, 0);
                    dto.BezahlteRechnungen = Int(r, 1);
                    dto.OffeneRechnungenBetrag = Dec(r, 2);
                }
            }

            return dto;
        }

        // ---------------------------------------------------------------- Umsatz ---

        public async Task<List<RevenuePeriodDto>> GetRevenueByMonthAsync(StatistikFilter filter,
            CancellationToken ct = default)
        {
            // One entry per year and month that has at least one row; months without sales are
            // missing, not zero.
            var list = new List<RevenuePeriodDto>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // BuildWhere runs while this string is interpolated and registers @firmaId and any
                // optional parameters on cmd at the same time, so the text and the parameters must
                // come from the same command object. Documents are counted with DISTINCT because a
                // document has several positions.
                cmd.CommandText = $@"
SELECT YEAR(e.rechnungsdatum) AS jahr, MONTH(e.rechnungsdatum) AS monat,
       COUNT(DISTINCT e.dokument_id) AS belege,
       SUM(e.effektiv_netto)  AS u_netto,
       SUM(e.effektiv_brutto) AS u_brutto,
       SUM(e.effektiv_marge)  AS marge
FROM {ViewName} e
{BuildWhere(cmd, filter)}
GROUP BY YEAR(e.rechnungsdatum), MONTH(e.rechnungsdatum)
ORDER BY jahr, monat;";

                // Rows arrive sorted by year and month, so the list keeps chronological order.
                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    list.Add(new RevenuePeriodDto
                    {
                        Jahr = Int(r, 0),
                        Monat = Int(r, 1),
                        AnzahlBelege = Int(r, 2),
                        UmsatzNetto = Dec(r, 3),
                        UmsatzBrutto = Dec(r, 4),
                        MargeNetto = DecN(r, 5)
                    });
            }
            return list;
        }

        // ---------------------------------------------------------------- Marge ---

        public async Task<List<MarginPeriodDto>> GetMarginByMonthAsync(StatistikFilter filter,
            CancellationToken ct = default)
        {
            // Shares its grouping and ordering with GetRevenueByMonthAsync, so the two lists line
            // up month by month.
            var list = new List<MarginPeriodDto>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // netto_mit_ek sums net revenue only for positions whose effective margin is not
                // NULL, which gives the denominator for the percentage below.
                cmd.CommandText = $@"
SELECT YEAR(e.rechnungsdatum) AS jahr, MONTH(e.rechnungsdatum) AS monat,
       SUM(e.effektiv_netto) AS u_netto,
       SUM(e.effektiv_marge) AS marge,
       SUM(CASE WHEN e.effektiv_marge IS NULL THEN 0 ELSE e.effektiv_netto END) AS netto_mit_ek
FROM {ViewName} e
{BuildWhere(cmd, filter)}
GROUP BY YEAR(e.rechnungsdatum), MONTH(e.rechnungsdatum)
ORDER BY jahr, monat;";

                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // These go into locals because the percentage computed below needs them.
                    var netto = Dec(r, 2);
                    var marge = DecN(r, 3);
                    var nettoMitEk = Dec(r, 4);
                    // Example: marge 30 and nettoMitEk 120 give 25 %. If the month had 200 net of
                    // which 80 came from positions without a margin, dividing by 200 would give
                    // only 15 %. The result is null when there is no margin or when nettoMitEk is
                    // 0, which keeps the division safe.
                    list.Add(new MarginPeriodDto
                    {
                        Jahr = Int(r, 0),
                        Monat = Int(r, 1),
                        UmsatzNetto = netto,
                        MargeNetto = marge,
                        // Nur Positionen MIT EK zählen als Nenner: sonst sinkt die Marge scheinbar.
                        MargeProzent = marge.HasValue && nettoMitEk != 0m
                            ? marge.Value / nettoMitEk * 100m
                            : (decimal?)null
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Gesamt-Netto / Gesamt-Brutto / Gesamt-Marge über den Filter-Zeitraum (eine View-Zeile).
        /// Marge-Prozent analog <see cref="GetMarginByMonthAsync"/>: Summe(Marge) / Summe(Netto mit EK) × 100
        /// — so stimmt der Gesamtwert mit den Monatszeilen der Tabelle überein.
        /// </summary>
        public async Task<UmsatzKennzahlenDto> GetUmsatzKennzahlenRangeAsync(StatistikFilter filter,
            CancellationToken ct = default)
        {
            // An aggregate without GROUP BY always returns exactly one row, so the branch below
            // runs even when nothing matches. All sums are then NULL and come back as 0 or null.
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            // Uses the same netto_mit_ek expression as the monthly query, so the totals agree with
            // the rows of the monthly table.
            cmd.CommandText = $@"
SELECT SUM(e.effektiv_netto)  AS netto,
       SUM(e.effektiv_brutto) AS brutto,
       SUM(e.effektiv_marge)  AS marge,
       SUM(CASE WHEN e.effektiv_marge IS NULL THEN 0 ELSE e.effektiv_netto END) AS netto_mit_ek
FROM {ViewName} e
{BuildWhere(cmd, filter)};";

            using var r = await cmd.ExecuteReaderAsync(ct);
            var dto = new UmsatzKennzahlenDto();
            if (await r.ReadAsync(ct))
            {
                dto.Netto = Dec(r, 0);
                dto.Brutto = Dec(r, 1);
                var marge = DecN(r, 2);
                var mitEk = Dec(r, 3);
                dto.MargeNetto = marge;
                // Null when no position in the range has a margin, or when all of them sum to zero
                // net.
                dto.MargeProzent = marge.HasValue && mitEk != 0m ? marge.Value / mitEk * 100m : null;
            }
            return dto;
        }

        // -------------------------------------------------------- Top Produkte ---

        public Task<List<TopProductDto>> GetTopProductsByRevenueAsync(StatistikFilter filter, int top,
            CancellationToken ct = default)
            => TopProductsAsync(filter, top, "SUM(e.effektiv_netto) DESC", ct);

        public Task<List<TopProductDto>> GetTopProductsByMarginAsync(StatistikFilter filter, int top,
            CancellationToken ct = default)
            => TopProductsAsync(filter, top, "SUM(e.effektiv_marge) DESC", ct);

        /// <summary>
        /// Shared by the top lists and by GetCustomerAnalyticsAsync. orderBy must be a valid SQL
        /// ORDER BY expression over the grouped columns, because it goes into the statement text
        /// unchanged.
        /// </summary>
        private async Task<List<TopProductDto>> TopProductsAsync(StatistikFilter filter, int top,
            string orderBy, CancellationToken ct)
        {
            // Holds at most @top rows, one per produkt_id; positions without a product id form a
            // single group with a null key.
            var list = new List<TopProductDto>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // Article number and name use MAX over their snapshots because the grouping is by
                // product id alone. If a product's snapshots differ, the alphabetically largest
                // value wins, not the latest one.
                cmd.CommandText = $@"
SELECT TOP (@top)
       e.produkt_id,
       MAX(e.artikelnr_snapshot)   AS artikelnr,
       MAX(e.bezeichnung_snapshot) AS bez,
       SUM(e.effektiv_menge)       AS menge,
       SUM(e.effektiv_netto)       AS u_netto,
       SUM(e.effektiv_marge)       AS marge,
       SUM(CASE WHEN e.effektiv_marge IS NULL THEN 0 ELSE e.effektiv_netto END) AS netto_mit_ek
FROM {ViewName} e
{BuildWhere(cmd, filter)}
GROUP BY e.produkt_id
ORDER BY {orderBy};";
                // Zero or negative values fall back to 10, so for example top = 0 still returns
                // ten products.
                cmd.Parameters.AddWithValue("@top", top <= 0 ? 10 : top);

                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // Margin percent is worked out per product exactly as in the monthly margin
                    // table, dividing by net revenue from positions that have a margin.
                    var marge = DecN(r, 5);
                    var mitEk = Dec(r, 6);
                    // ProduktId is nullable, and null stands for the group of positions with no
                    // product.
                    list.Add(new TopProductDto
                    {
                        ProduktId = IntN(r, 0),
                        ArtikelNr = Str(r, 1),
                        Bezeichnung = Str(r, 2),
                        VerkaufteMenge = Dec(r, 3),
                        UmsatzNetto = Dec(r, 4),
                        MargeNetto = marge,
                        MargeProzent = marge.HasValue && mitEk != 0m ? marge.Value / mitEk * 100m : null
                    });
                }
            }
            return list;
        }

        // -------------------------------------------------------- Top Kunden ---

        public Task<List<TopCustomerDto>> GetTopCustomersByRevenueAsync(StatistikFilter filter, int top,
            CancellationToken ct = default)
            => TopCustomersAsync(filter, top, "SUM(e.effektiv_netto) DESC", ct);

        public Task<List<TopCustomerDto>> GetTopCustomersByMarginAsync(StatistikFilter filter, int top,
            CancellationToken ct = default)
            => TopCustomersAsync(filter, top, "SUM(e.effektiv_marge) DESC", ct);

        /// <summary>
        /// Works the same way as TopProductsAsync, but groups by customer and gives no margin
        /// percentage.
        /// </summary>
        private async Task<List<TopCustomerDto>> TopCustomersAsync(StatistikFilter filter, int top,
            string orderBy, CancellationToken ct)
        {
            var list = new List<TopCustomerDto>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // Counts distinct documents per customer, so a customer with one invoice of ten
                // positions reports 1 document.
                cmd.CommandText = $@"
SELECT TOP (@top)
       e.kunde_id,
       COUNT(DISTINCT e.dokument_id) AS belege,
       SUM(e.effektiv_netto)         AS u_netto,
       SUM(e.effektiv_marge)         AS marge
FROM {ViewName} e
{BuildWhere(cmd, filter)}
GROUP BY e.kunde_id
ORDER BY {orderBy};";
                // The same fallback as the product list: zero or negative top becomes 10.
                cmd.Parameters.AddWithValue("@top", top <= 0 ? 10 : top);

                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    list.Add(new TopCustomerDto
                    {
                        KundeId = IntN(r, 0),
                        AnzahlBelege = Int(r, 1),
                        UmsatzNetto = Dec(r, 2),
                        MargeNetto = DecN(r, 3)
                    });
            }
            return list;
        }

        // ---------------------------------------------------------- Kunden-Detail ---

        public async Task<CustomerAnalyticsDto?> GetCustomerAnalyticsAsync(int kundeId,
            StatistikFilter filter, CancellationToken ct = default)
        {
            // Eigene Kopie des Filters: der aufrufende Filter darf nicht verändert werden.
            var f = Clone(filter);
            // Overrides any customer id already set on the caller's filter, so the result always
            // refers to kundeId.
            f.KundeId = kundeId;

            // Stays open while the top-product query below opens a second connection of its own,
            // so this method holds two connections at once.
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            // Stays null only if the reader returns no row.
            CustomerAnalyticsDto? dto = null;
            using (var cmd = con.CreateCommand())
            {
                // An aggregate without GROUP BY returns one row even for a customer with no sales
                // in the range, so dto is built anyway with zero counts and null first and last
                // purchase dates. The minderung and volumen sums use absolute values, so credit
                // and reversal rows add to both amounts instead of cancelling.
                cmd.CommandText = $@"
SELECT COUNT(DISTINCT e.dokument_id) AS belege,
       SUM(e.effektiv_netto) AS u_netto,
       SUM(e.effektiv_marge) AS marge,
       MIN(e.rechnungsdatum) AS erster,
       MAX(e.rechnungsdatum) AS letzter,
       SUM(CASE WHEN e.rabatt_prozent > 0 THEN 1 ELSE 0 END) AS mit_rabatt,
       COUNT(*) AS positionen,
       SUM(CASE WHEN e.vorzeichen < 0 THEN ABS(e.effektiv_netto) ELSE 0 END) AS minderung,
       SUM(ABS(e.effektiv_netto)) AS volumen
FROM {ViewName} e
{BuildWhere(cmd, f)};";
                // The reader is disposed when this block ends, before the second query runs.
                using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    // Worked examples: umsatz 900 over belege 3 gives an average basket of 300.
                    // Rabatt 3 out of 12 positions gives a Rabattquote of 0.25, a fraction rather
                    // than a percent. Rows of +900 and -100 give volumen 1000 and minderung 100,
                    // so KorrekturStornoQuote is 0.1. Each ratio falls back to 0 when its
                    // denominator is 0.
                    var belege = Int(r, 0);
                    var umsatz = Dec(r, 1);
                    var rabatt = Int(r, 5);
                    var positionen = Int(r, 6);
                    var minderung = Dec(r, 7);
                    var volumen = Dec(r, 8);
                    dto = new CustomerAnalyticsDto
                    {
                        KundeId = kundeId,
                        AnzahlBelege = belege,
                        UmsatzNetto = umsatz,
                        MargeNetto = DecN(r, 2),
                        ErsterKauf = DtN(r, 3),
                        LetzterKauf = DtN(r, 4),
                        DurchschnittsWarenkorbNetto = belege > 0 ? umsatz / belege : 0m,
                        Rabattquote = positionen > 0 ? (decimal)rabatt / positionen : 0m,
                        // Anteil der Minderungen (vorzeichen < 0) am Gesamtvolumen (Summe ABS(effektiv_netto)) im Filter.
                        KorrekturStornoQuote = volumen > 0m ? minderung / volumen : 0m
                    };
                }
            }

            // The copied filter f carries the customer id, so the five products are limited to
            // this customer and ranked by quantity rather than by revenue.
            if (dto != null)
            {
                // Top-Produkte des Kunden (gleicher Filter, nach Menge sortiert).
                dto.MeistgekaufteProdukte = await TopProductsAsync(f, 5,
                    "SUM(e.effektiv_menge) DESC", ct);
            }
            return dto;
        }

        // ---------------------------------------------------------- Produkt-Detail ---

        public async Task<ProductAnalyticsDto?> GetProductAnalyticsAsync(int produktId,
            StatistikFilter filter, CancellationToken ct = default)
        {
            // Wie bei Kunden-Detail: keine Mutation des aufrufenden Filters.
            var f = Clone(filter);
            // The same rule as in the customer detail: f is a copy, so the caller's filter keeps
            // its own ProduktId.
            f.ProduktId = produktId;

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            // min_preis and max_preis look only at rows with vorzeichen = 1, so credit or reversal
            // positions do not widen the price range. verkaufstage counts distinct invoice dates,
            // not positions, and ohne_ek counts positions whose effective margin is NULL.
            cmd.CommandText = $@"
SELECT MAX(e.artikelnr_snapshot)   AS artikelnr,
       MAX(e.bezeichnung_snapshot) AS bez,
       SUM(e.effektiv_menge)       AS menge,
       COUNT(*)                    AS positionen,
       SUM(e.effektiv_netto)       AS u_netto,
       SUM(e.effektiv_marge)       AS marge,
       SUM(CASE WHEN e.effektiv_marge IS NULL THEN 0 ELSE e.effektiv_netto END) AS netto_mit_ek,
       MIN(CASE WHEN e.vorzeichen = 1 THEN e.einzelpreis_netto END) AS min_preis,
       MAX(CASE WHEN e.vorzeichen = 1 THEN e.einzelpreis_netto END) AS max_preis,
       MAX(e.rechnungsdatum)       AS letzter,
       MIN(e.rechnungsdatum)       AS erster,
       COUNT(DISTINCT e.rechnungsdatum) AS verkaufstage,
       SUM(CASE WHEN e.effektiv_marge IS NULL THEN 1 ELSE 0 END) AS ohne_ek
FROM {ViewName} e
{BuildWhere(cmd, f)};";

            using var r = await cmd.ExecuteReaderAsync(ct);
            // SUM of quantity is NULL exactly when no position matched, so the method returns null
            // for a product without sales in the filter instead of an all-zero DTO.
            if (!await r.ReadAsync(ct) || r.IsDBNull(2))
                return null;

            var menge = Dec(r, 2);
            var netto = Dec(r, 4);
            var marge = DecN(r, 5);
            var mitEk = Dec(r, 6);
            var letzter = DtN(r, 9);
            var erster = DtN(r, 10);
            var tage = Int(r, 11);

            // Stays null with fewer than two distinct sale days, because no gap can be measured
            // then.
            double? durchschnittTage = null;
            // Example: first and last sale 30 days apart on 4 distinct days gives 30 / 3 = 10 days
            // between sales.
            if (erster.HasValue && letzter.HasValue && tage > 1)
            {
                var span = letzter.Value - erster.Value;
                durchschnittTage = span.TotalDays / (tage - 1);
            }

            // The average price is null when the summed quantity is 0, for example when sales and
            // returns cancel out, which avoids dividing by zero.
            return new ProductAnalyticsDto
            {
                ProduktId = produktId,
                ArtikelNr = Str(r, 0),
                Bezeichnung = Str(r,1),
                VerkaufteMenge = menge,
                AnzahlPositionen = Int(r, 3),
                UmsatzNetto = netto,
                MargeNetto = marge,
                MargeProzent = marge.HasValue && mitEk != 0m ? marge.Value / mitEk * 100m : null,
                DurchschnittspreisNetto = menge != 0m ? netto / menge : (decimal?)null,
                MinPreisNetto = DecN(r, 7),
                MaxPreisNetto = DecN(r, 8),
                LetzterVerkauf = letzter,
                DurchschnittTageZwischenVerkaeufen = durchschnittTage,
                PositionenOhneEk = Int(r, 12)
            };
        }

        // ------------------------------------- Schnell-/Ladenhüter, Predictive ---------------

        public Task<List<SalesFrequencyDto>> GetSlowMovingProductsAsync(StatistikFilter filter, int top,
            CancellationToken ct = default)
            => FrequencyAsync(filter, top, "tage_seit DESC", ct);

        /// <summary>
        /// The slow list sorts by days since the last sale, so the products unsold for the longest
        /// time come first; the fast list sorts by total quantity.
        /// </summary>
        public Task<List<SalesFrequencyDto>> GetFastMovingProductsAsync(StatistikFilter filter, int top,
            CancellationToken ct = default)
            => FrequencyAsync(filter, top, "menge DESC", ct);

        private async Task<List<SalesFrequencyDto>> FrequencyAsync(StatistikFilter filter, int top,
            string orderBy, CancellationToken ct)
        {
            var list = new List<SalesFrequencyDto>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // The extra AND clauses work only because BuildWhere always starts with WHERE.
                // tage_seit is measured against the SQL Server's UTC date, not against the local
                // DateTime.Today used elsewhere in this class. Positions with a missing or zero
                // product id are left out, and the outer SELECT takes the top rows in the chosen
                // order.
                cmd.CommandText = $@"
SELECT TOP (@top) * FROM (
    SELECT e.produkt_id,
           MAX(e.artikelnr_snapshot)   AS artikelnr,
           MAX(e.bezeichnung_snapshot) AS bez,
           SUM(e.effektiv_menge)       AS menge,
           MAX(e.rechnungsdatum)       AS letzter,
           MIN(e.rechnungsdatum)       AS erster,
           COUNT(DISTINCT e.rechnungsdatum) AS verkaufstage,
           DATEDIFF(DAY, MAX(e.rechnungsdatum), CAST(SYSUTCDATETIME() AS DATE)) AS tage_seit
    FROM {ViewName} e
    {BuildWhere(cmd, filter)}
      AND e.produkt_id IS NOT NULL AND e.produkt_id <> 0
    GROUP BY e.produkt_id
) q
ORDER BY {orderBy};";
                // Zero or negative top falls back to 20 here, not to 10 as in the top lists.
                cmd.Parameters.AddWithValue("@top", top <= 0 ? 20 : top);

                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    var letzter = DtN(r, 4);
                    var erster = DtN(r, 5);
                    var verkaufstage = Int(r, 6);
                    // With no date filter every product has at least one sale, so tage_seit is
                    // never NULL here; Int would still map NULL to 0.
                    var tageSeit = Int(r, 7);

                    double? durchschnitt = null;
                    // Example: first sale on day 0, last on day 40, 5 distinct days gives 40 / 4 =
                    // 10, so the next sale is expected 10 days after the last one.
                    if (erster.HasValue && letzter.HasValue && verkaufstage > 1)
                        durchschnitt = (letzter.Value - erster.Value).TotalDays / (verkaufstage - 1);

                    list.Add(new SalesFrequencyDto
                    {
                        ProduktId = IntN(r, 0),
                        ArtikelNr = Str(r, 1),
                        Bezeichnung = Str(r,2),
                        VerkaufteMenge = Dec(r, 3),
                        LetzterVerkauf = letzter,
                        TageSeitLetztemVerkauf = tageSeit,
                        DurchschnittTageZwischenVerkaeufen = durchschnitt,
                        ErwarteterNaechsterVerkauf = letzter.HasValue && durchschnitt.HasValue
                            ? letzter.Value.AddDays(durchschnitt.Value)
                            : (DateTime?)null
                    });
                }
            }
            return list;
        }

        // ---------------- Produktpreis-Historie / -Warnungen ---------------

        /// <summary>
        /// Historische NETTO-Preise direkt aus <c>dbo.statistik_position</c>.
        /// Optionaler <paramref name="artikelNrFallback"/>: matcht zusätzlich über die Artikelnummer
        /// (z. B. bei <c>produkt_id NULL</c>).
        /// </summary>
        public async Task<List<ProductPriceHistoryPointDto>> GetProductPriceHistoryAsync(int firmaId,
            int produktId, DateTime von, DateTime bis, CancellationToken ct = default,
            string? artikelNrFallback = null)
        {
            // Only the points are needed, so the article name from the loader is discarded.
            var (punkte, _) = await LadePreisPunkteAsync(
                firmaId, produktId, von, bis, ct, artikelNrFallback);
            return punkte;
        }

        /// <summary>
        /// The loader's points and first non-empty article name go to ProductPriceCalculator, which
        /// builds the summary; no artikel-number fallback is passed, so only rows with this
        /// produkt_id count.
        /// </summary>
        public async Task<ProductPriceSummaryDto> GetProductPriceSummaryAsync(int firmaId, int produktId,
            DateTime von, DateTime bis, CancellationToken ct = default)
        {
            var (punkte, name) = await LadePreisPunkteAsync(firmaId, produktId, von, bis, ct);
            return ProductPriceCalculator.BerechneSummary(produktId, name, punkte);
        }

        public async Task<List<ProductPriceWarningDto>> GetProductPriceWarningsAsync(int firmaId,
            int produktId, CancellationToken ct = default)
        {
            // Looks at the 365 days up to and including today, then derives the warnings from the
            // summary of that range.
            var bis = DateTime.Today;
            var von = bis.AddDays(-365);
            var summary = await GetProductPriceSummaryAsync(firmaId, produktId, von, bis, ct);
            return ProductPriceCalculator.BerechneWarnungen(summary);
        }

        /// <summary>
        /// Lädt Preis-/Margenpunkte aus <c>statistik_position</c> + Dokument-Metadaten.
        /// Preise sind NETTO.
        /// </summary>
        private async Task<(List<ProductPriceHistoryPointDto> Punkte, string ArtikelName)> LadePreisPunkteAsync(
            int firmaId, int produktId, DateTime von, DateTime bis, CancellationToken ct,
            string? artikelNrFallback = null)
        {
            // Points come back ordered by invoice date and document id, the order the SQL sets.
            var list = new List<ProductPriceHistoryPointDto>();
            var name = "";
            // A blank or whitespace-only fallback counts as absent after trimming, so the plain
            // produkt_id query is used.
            var artikelNr = artikelNrFallback?.Trim();
            var mitArtikelNrFallback = !string.IsNullOrEmpty(artikelNr);

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // The fallback variant also matches on the article-number snapshot and uses
                // DISTINCT, so fully identical result rows appear only once. Both variants read
                // the position table directly, so Entwurf and Proforma documents are not excluded
                // here.
                cmd.CommandText = mitArtikelNrFallback
                    ? @"
SELECT DISTINCT sp.rechnungsdatum, sp.dokument_nr, sp.dokument_id,
       sp.einzelpreis_netto, sp.einzelpreis_brutto, sp.menge,
       sp.rabatt_prozent, sp.ust_prozent, sp.zeile_netto, sp.zeile_brutto,
       sp.ek_netto_snapshot, sp.dokument_art, sp.quelle, sp.vorzeichen,
       sp.bezeichnung_snapshot
FROM dbo.statistik_position sp
WHERE sp.firma_id = @firmaId
  AND (sp.produkt_id = @produktId OR sp.artikelnr_snapshot = @artikelNr)
  AND sp.rechnungsdatum >= @von AND sp.rechnungsdatum <= @bis
ORDER BY sp.rechnungsdatum, sp.dokument_id;"
                    : @"
SELECT sp.rechnungsdatum, sp.dokument_nr, sp.dokument_id,
       sp.einzelpreis_netto, sp.einzelpreis_brutto, sp.menge,
       sp.rabatt_prozent, sp.ust_prozent, sp.zeile_netto, sp.zeile_brutto,
       sp.ek_netto_snapshot, sp.dokument_art, sp.quelle, sp.vorzeichen,
       sp.bezeichnung_snapshot
FROM dbo.statistik_position sp
WHERE sp.firma_id = @firmaId AND sp.produkt_id = @produktId
  AND sp.rechnungsdatum >= @von AND sp.rechnungsdatum <= @bis
ORDER BY sp.rechnungsdatum, sp.dokument_id;";
                cmd.Parameters.AddWithValue("@firmaId", firmaId);
                cmd.Parameters.AddWithValue("@produktId", produktId);
                // Both bounds are truncated to midnight and compared inclusively.
                cmd.Parameters.AddWithValue("@von", von.Date);
                cmd.Parameters.AddWithValue("@bis", bis.Date);
                // @artikelNr is added only for the fallback text, because only that text refers to
                // it.
                if (mitArtikelNrFallback)
                    cmd.Parameters.AddWithValue("@artikelNr", artikelNr!);

                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    var menge = Dec(r, 5);
                    var zeileNetto = Dec(r, 8);
                    var zeileBrutto = Dec(r, 9);
                    var ekNetto = DecN(r, 10);
                    // A NULL sign counts as 1, a normal sale; GetInt16 expects the column to be a
                    // smallint.
                    var vorzeichen = r.IsDBNull(13) ? (short)1 : r.GetInt16(13);
                    // The unit price is recomputed from the line total so that discounts are
                    // included. Example: line net 99.90 over quantity 3 gives 33.30. With quantity
                    // 0 the stored unit price is used instead, since dividing is not possible.
                    var preisNetto = menge != 0m ? zeileNetto / menge : Dec(r, 3);
                    var preisBrutto = menge != 0m ? zeileBrutto / menge : Dec(r, 4);
                    // Amount and percent of the margin come from ProductPriceCalculator, based on
                    // the line net, the purchase-price snapshot and the quantity; a missing
                    // snapshot is passed on as null.
                    var (margeBetrag, margeProzent) = ProductPriceCalculator.BerechneMarge(zeileNetto, ekNetto, menge);

                    // Unit prices are rounded to two places, away from zero at the midpoint, so
                    // 33.335 becomes 33.34, while line totals stay unrounded.
                    list.Add(new ProductPriceHistoryPointDto
                    {
                        Datum = r.GetDateTime(0),
                        DokumentNr = Str(r, 1),
                        DokumentId = Int(r, 2),
                        EinzelpreisNetto = Math.Round(preisNetto, 2, MidpointRounding.AwayFromZero),
                        EinzelpreisBrutto = Math.Round(preisBrutto, 2, MidpointRounding.AwayFromZero),
                        Menge = menge,
                        RabattProzent = Dec(r, 6),
                        ZeileNetto = zeileNetto,
                        EkNettoSnapshot = ekNetto,
                        MargeBetrag = margeBetrag,
                        MargeProzent = margeProzent,
                        DokumentArt = Str(r, 11),
                        Quelle = Str(r, 12),
                        IstKorrekturOderStorno = vorzeichen < 0
                    });
                    // Keeps trying until a row has a non-empty name, because Str maps NULL to an
                    // empty string; the first row with a name wins.
                    if (name.Length == 0)
                        name = Str(r, 14);
                }
            }
            return (list, name);
        }

        // -------------------------------------------------------- Hinweise ---

        public async Task<List<StatisticWarningDto>> GetDiscountWarningsAsync(StatistikFilter filter,
            decimal rabattSchwelleProzent, CancellationToken ct = default)
        {
            var list = new List<StatisticWarningDto>();
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // Rows are filtered by the threshold before averaging, so avg_rabatt is the mean
                // over the positions above the threshold only, not over all positions of the
                // product. At most 200 products come back, highest average first.
                cmd.CommandText = $@"
SELECT TOP (200) e.produkt_id,
       MAX(e.artikelnr_snapshot)   AS artikelnr,
       MAX(e.bezeichnung_snapshot) AS bez,
       AVG(e.rabatt_prozent)       AS avg_rabatt,
       COUNT(*)                    AS positionen
FROM {ViewName} e
{BuildWhere(cmd, filter)}
  AND e.rabatt_prozent > @schwelle
GROUP BY e.produkt_id
ORDER BY avg_rabatt DESC;";
                // Compared with rabatt_prozent as a percentage value, for example 10 for ten
                // percent.
                cmd.Parameters.AddWithValue("@schwelle", rabattSchwelleProzent);

                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // Reused for the message and for the severity.
                    var avgRabatt = Dec(r, 3);
                    // The name joins article number and title with a dash, then trims spaces and
                    // dashes from the ends, so an empty article number leaves just the title.
                    // Severity is 2 when the average reaches twice the threshold: with threshold
                    // 10, an average of 25 gives 2 and 15 gives 1. The N1 message format uses the
                    // current culture.
                    list.Add(new StatisticWarningDto
                    {
                        Art = StatistikWarnungArt.HoherRabatt,
                        ProduktId = IntN(r, 0),
                        Bezeichnung = (Str(r, 1) + " — " + Str(r, 2)).Trim(' ', '—'),
                        Meldung = $"Ø-Rabatt {avgRabatt:N1} % über {Int(r, 4)} Position(en)",
                        Schweregrad = avgRabatt >= rabattSchwelleProzent * 2 ? 2 : 1
                    });
                }
            }
            return list;
        }

        // ------------- Produkt-Radar: Zeitfenster, Aggregation in der DB ---------------

        private const int RadarWocheAnzahl = 12;

        /// <summary>
        /// Aggregation Produkte × Zeitfenster in der DB — der Client erhält nur die fertigen Zeilen.
        /// Zahlen-Spiegel der Client-Berechnung ist <see cref="ProduktRadarAggregation"/>.
        /// </summary>
        public async Task<List<ProduktVerkaufsAnalyseDto>> GetProduktVerkaufsAnalyseAsync(
            ProduktRadarFilter filter, CancellationToken ct = default)
        {
            // Holds one row per product key (product id or article number), ordered by quantity in
            // the main period, descending.
            var list = new List<ProduktVerkaufsAnalyseDto>();
            // Every day-based window in the query is measured back from this midnight.
            var bis = filter.BisDatum.Date;

            // Statische Wochen-Spalten (feste Anzahl): Spalte wN summiert die Menge der N-ten Woche
            // vor dem Bis-Datum.
            var wochenSpalten = new StringBuilder();
            // Builds w0 to w11. DATEDIFF in days divided by 7 with integer division puts days 0 to
            // 6 before @bis in w0 and days 7 to 13 in w1, so a sale 9 days back lands in w1. The
            // @abWochen bound cuts off anything older.
            for (int n = 0; n < RadarWocheAnzahl; n++)
            {
                if (n > 0) wochenSpalten.Append(",\n");
                // The columns are joined with a comma and a line break but have no trailing comma,
                // which matters because they are pasted as the last columns of the SELECT.
                wochenSpalten.Append(CultureInfo.InvariantCulture,
                    $"    SUM(CASE WHEN b.rechnungsdatum >= @abWochen AND DATEDIFF(day, b.rechnungsdatum, @bis) / 7 = {n} THEN b.menge ELSE 0 END) AS w{n}");
            }

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using (var cmd = con.CreateCommand())
            {
                // Allows 120 seconds, because this statement aggregates the whole window for every
                // product in a single pass.
                cmd.CommandTimeout = 120;
                // roh gives each position a key, either P: with the product id or A: with the
                // trimmed article number, so sales without a product id are grouped by article
                // number. basis numbers each key's rows newest first, and rn = 1 supplies the
                // current article number, name and category. je_beleg and beleg_summe count
                // documents and the largest per-document quantity in the main period, and the last
                // sale only counts rows with a positive quantity.
                cmd.CommandText = $@"
WITH roh AS (
    SELECT
        CASE WHEN e.produkt_id IS NOT NULL AND e.produkt_id <> 0
             THEN N'P:' + CAST(e.produkt_id AS nvarchar(32))
             ELSE N'A:' + LTRIM(RTRIM(e.artikelnr_snapshot)) END AS schluessel,
        ISNULL(e.produkt_id, 0) AS produkt_id,
        e.id, e.artikelnr_snapshot, e.bezeichnung_snapshot, e.kategorie_snapshot,
        e.dokument_id, e.kunde_id, e.rechnungsdatum,
        e.effektiv_menge AS menge, e.effektiv_netto AS netto,
        e.effektiv_brutto AS brutto, e.effektiv_marge AS marge
    FROM {ViewName} e
    WHERE e.firma_id = @firmaId
      AND e.rechnungsdatum >= @abFenster
      AND e.rechnungsdatum <= @bis
      AND (@mitProforma = 1 OR e.dokument_art NOT LIKE N'%Proforma%')
      AND LTRIM(RTRIM(e.dokument_status)) <> N'Entwurf'
      AND (
            (e.produkt_id IS NOT NULL AND e.produkt_id <> 0)
            OR NULLIF(LTRIM(RTRIM(e.artikelnr_snapshot)), N'') IS NOT NULL
          )
      {BuildProduktRadarExtras(cmd, filter)}
),
basis AS (
    SELECT r.*,
           ROW_NUMBER() OVER (PARTITION BY r.schluessel
                              ORDER BY r.rechnungsdatum DESC, r.dokument_id DESC, r.id DESC) AS rn
    FROM roh r
),
je_beleg AS (
    SELECT schluessel, dokument_id, SUM(menge) AS menge
    FROM basis
    WHERE rechnungsdatum >= @abHaupt
    GROUP BY schluessel, dokument_id
),
beleg_summe AS (
    SELECT schluessel, COUNT(*) AS belege, MAX(menge) AS groesste
    FROM je_beleg
    GROUP BY schluessel
)
SELECT
    b.schluessel,
    MAX(b.produkt_id) AS produkt_id,
    MAX(CASE WHEN b.rn = 1 THEN LTRIM(RTRIM(b.artikelnr_snapshot)) END) AS artikelnr,
    MAX(CASE WHEN b.rn = 1 THEN b.bezeichnung_snapshot END) AS bezeichnung,
    MAX(CASE WHEN b.rn = 1 THEN b.kategorie_snapshot END) AS kategorie,
    SUM(CASE WHEN b.rechnungsdatum >= @ab7 THEN b.menge ELSE 0 END) AS menge_7,
    SUM(CASE WHEN b.rechnungsdatum >= @ab30 THEN b.menge ELSE 0 END) AS menge_30,
    SUM(CASE WHEN b.rechnungsdatum >= @ab90 THEN b.menge ELSE 0 END) AS menge_90,
    SUM(CASE WHEN b.rechnungsdatum >= @ab365 THEN b.menge ELSE 0 END) AS menge_365,
    SUM(CASE WHEN b.rechnungsdatum >= @abHaupt THEN b.menge ELSE 0 END) AS menge_haupt,
    SUM(CASE WHEN b.rechnungsdatum >= @abHaupt THEN b.netto ELSE 0 END) AS umsatz_netto,
    SUM(CASE WHEN b.rechnungsdatum >= @abHaupt THEN b.brutto ELSE 0 END) AS umsatz_brutto,
    SUM(CASE WHEN b.rechnungsdatum >= @abHaupt THEN b.marge END) AS marge_netto,
    SUM(CASE WHEN b.rechnungsdatum >= @abHaupt AND b.marge IS NOT NULL THEN b.netto ELSE 0 END) AS netto_mit_ek,
    SUM(CASE WHEN b.rechnungsdatum >= @abVor AND b.rechnungsdatum <= @bisVor THEN b.menge ELSE 0 END) AS menge_vor,
    SUM(CASE WHEN b.rechnungsdatum >= @abVor AND b.rechnungsdatum <= @bisVor THEN b.netto ELSE 0 END) AS umsatz_vor,
    COUNT(DISTINCT CASE WHEN b.rechnungsdatum >= @abHaupt AND b.kunde_id > 0 THEN b.kunde_id END) AS kunden,
    MAX(CASE WHEN b.menge > 0 THEN b.rechnungsdatum END) AS letzter_verkauf,
    MAX(pr.ArtikelTyp) AS artikel_typ,
    ISNULL(MAX(s.belege), 0) AS belege,
    ISNULL(MAX(s.groesste), 0) AS groesste_beleg_menge,
{wochenSpalten}
FROM basis b
LEFT JOIN beleg_summe s ON s.schluessel = b.schluessel
LEFT JOIN dbo.Produkte pr ON b.produkt_id > 0 AND pr.id = b.produkt_id
GROUP BY b.schluessel
HAVING (@nurMitVerkauf = 0
        OR SUM(CASE WHEN b.rechnungsdatum >= @abHaupt THEN b.menge ELSE 0 END) > 0)
ORDER BY menge_haupt DESC, artikelnr;";

                // Every window start comes from the filter, so the SQL does no date arithmetic
                // apart from the week buckets.
                cmd.Parameters.AddWithValue("@firmaId", filter.FirmaId);
                cmd.Parameters.AddWithValue("@bis", bis);
                cmd.Parameters.AddWithValue("@ab7", filter.Von7);
                cmd.Parameters.AddWithValue("@ab30", filter.Von30);
                cmd.Parameters.AddWithValue("@ab90", filter.Von90);
                cmd.Parameters.AddWithValue("@ab365", filter.Von365);
                cmd.Parameters.AddWithValue("@abHaupt", filter.VonHauptzeitraum);
                cmd.Parameters.AddWithValue("@abVor", filter.VonVorzeitraum);
                cmd.Parameters.AddWithValue("@bisVor", filter.BisVorzeitraum);
                cmd.Parameters.AddWithValue("@abWochen", filter.VonWochen);
                cmd.Parameters.AddWithValue("@abFenster", filter.VonFenster);
                // Both flags are passed as 0 or 1 because the SQL tests them against integer
                // literals.
                cmd.Parameters.AddWithValue("@mitProforma", filter.MitProforma ? 1 : 0);
                cmd.Parameters.AddWithValue("@nurMitVerkauf", filter.NurMitVerkaufImZeitraum ? 1 : 0);

                using var r = await cmd.ExecuteReaderAsync(ct);
                // Ordinals are looked up once by column name, before the loop, instead of for
                // every row.
                int oProdukt = r.GetOrdinal("produkt_id"), oNr = r.GetOrdinal("artikelnr");
                int oBez = r.GetOrdinal("bezeichnung"), oKat = r.GetOrdinal("kategorie");
                int o7 = r.GetOrdinal("menge_7"), o30 = r.GetOrdinal("menge_30");
                int o90 = r.GetOrdinal("menge_90"), o365 = r.GetOrdinal("menge_365");
                int oHaupt = r.GetOrdinal("menge_haupt"), oNetto = r.GetOrdinal("umsatz_netto");
                int oBrutto = r.GetOrdinal("umsatz_brutto"), oMarge = r.GetOrdinal("marge_netto");
                int oMitEk = r.GetOrdinal("netto_mit_ek"), oMengeVor = r.GetOrdinal("menge_vor");
                int oUmsatzVor = r.GetOrdinal("umsatz_vor"), oKunden = r.GetOrdinal("kunden");
                int oLetzter = r.GetOrdinal("letzter_verkauf"), oTyp = r.GetOrdinal("artikel_typ");
                int oBelege = r.GetOrdinal("belege"), oGroesste = r.GetOrdinal("groesste_beleg_menge");
                // The weeks are read as oW0 + k, which only works while w0 to w11 stay the last
                // consecutive columns of the SELECT.
                int oW0 = r.GetOrdinal("w0");

                while (await r.ReadAsync(ct))
                {
                    // Main-period quantity, revenue and margin are kept in locals because the
                    // average price and margin percent below are derived from them.
                    var mengeZeitraum = Dec(r, oHaupt);
                    var netto = Dec(r, oNetto);
                    var marge = DecN(r, oMarge);
                    var mitEk = Dec(r, oMitEk);
                    var letzter = DtN(r, oLetzter);

                    // SQL liefert w0=juengste Woche ... w(n-1); View erwartet index 0 = aelteste Woche
                    var wochen = new decimal[RadarWocheAnzahl];
                    // Reverses the order: SQL column w0 (the latest week) goes to index 11, and
                    // w11 goes to index 0.
                    for (int k = 0; k < RadarWocheAnzahl; k++)
                        wochen[RadarWocheAnzahl - 1 - k] = Dec(r, oW0 + k);

                    // The average price is 0 rather than null when the quantity is 0.
                    // TageSeitLetztemVerkauf counts whole days from the day part of the last sale
                    // up to bis, never below 0, and uses 9999 for keys with no positive sale in
                    // the window. A product is a service when the type column equals
                    // Dienstleistung, ignoring case.
                    list.Add(new ProduktVerkaufsAnalyseDto
                    {
                        ProduktId = Int(r, oProdukt),
                        ArtikelNr = Str(r, oNr),
                        Bezeichnung = Str(r, oBez),
                        KategorieSnapshot = Str(r, oKat),
                        Menge7 = Dec(r, o7),
                        Menge30 = Dec(r, o30),
                        Menge90 = Dec(r, o90),
                        Menge365 = Dec(r, o365),
                        MengeZeitraum = mengeZeitraum,
                        UmsatzNetto = netto,
                        UmsatzBrutto = Dec(r, oBrutto),
                        MargeNetto = marge,
                        // gewichtet: Marge nur bezogen auf Netto mit EK
                        MargeProzent = marge.HasValue && mitEk != 0m ? marge.Value / mitEk * 100m : null,
                        NettoMitEk = mitEk,
                        DurchschnittspreisNetto = mengeZeitraum != 0m ? netto / mengeZeitraum : 0m,
                        MengeVorzeitraum = Dec(r, oMengeVor),
                        UmsatzVorzeitraum = Dec(r, oUmsatzVor),
                        WochenMengen = wochen,
                        AnzahlKunden = Int(r, oKunden),
                        AnzahlBelege = Int(r, oBelege),
                        GroessterBelegMenge = Math.Max(0m, Dec(r, oGroesste)),
                        // Berechnung auf Tagesebene (DB-Zeit enthaelt Uhrzeit)
                        LetzterVerkauf = letzter?.Date,
                        TageSeitLetztemVerkauf = letzter.HasValue
                            ? Math.Max(0, (bis - letzter.Value.Date).Days)
                            : 9999,
                        IstDienstleistung = string.Equals(Str(r, oTyp), "Dienstleistung",
                            StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            return list;
        }

        // ------- Produkt-Radar-Detail on Demand (nur fuer das geklickte Produkt) ---------

        /// <summary>
        /// Tagesverlauf + Top-Kunden + letzte Verkaufstermine eines Produkts. Entwürfe sind ausgeschlossen.
        /// </summary>
        public async Task<ProduktRadarDetailDto> GetProduktRadarDetailAsync(int firmaId, int produktId,
            string artikelNr, DateTime bis, int zeitraumTage, CancellationToken ct = default)
        {
            // Three queries fill this object one after another on a single connection.
            var dto = new ProduktRadarDetailDto();
            // Time of day is dropped so that every window below starts and ends on whole days.
            bis = bis.Date;
            var nr = artikelNr?.Trim() ?? "";
            // Without a product id or an article number nothing can be matched, so the series are
            // built from an empty day list and returned without opening a connection.
            if (produktId <= 0 && nr.Length == 0)
            {
                ProduktRadarAggregation.BaueZeitreihen(dto,
                    Array.Empty<(DateTime Tag, decimal Menge, decimal Umsatz)>(), bis);
                return dto;
            }

            // Ranges of 0 or fewer days become 1. With 30 days, abHaupt is bis minus 29, which
            // covers 30 days including bis.
            var tage = Math.Max(1, zeitraumTage);
            var abHaupt = bis.AddDays(-tage + 1);
            // The start of the daily window comes from ProduktRadarAggregation, the same class
            // that later builds the time series.
            var abDetail = ProduktRadarAggregation.DetailVon(bis);

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            // Tageszahlen im Detailfenster
            var landingTage = new List<(DateTime Tag, decimal Menge, decimal Umsatz)>();
            using (var cmd = con.CreateCommand())
            {
                // A position matches by product id when produktId is positive, or by trimmed
                // article number when nr is not empty. nr is trimmed in C# and the column is
                // trimmed in SQL, so padding on either side does not block a match.
                cmd.CommandText = @"
SELECT e.rechnungsdatum, SUM(e.effektiv_menge) AS menge, SUM(e.effektiv_netto) AS umsatz
FROM dbo.vw_StatistikPositionEffektiv e
WHERE e.firma_id = @firmaId
  AND ((@produktId > 0 AND e.produkt_id = @produktId)
       OR (@nr <> N'' AND LTRIM(RTRIM(e.artikelnr_snapshot)) = @nr))
  AND LTRIM(RTRIM(e.dokument_status)) <> N'Entwurf'
  AND e.rechnungsdatum <= @bis
  AND e.rechnungsdatum >= @abDetail
GROUP BY e.rechnungsdatum;";
                cmd.Parameters.AddWithValue("@firmaId", firmaId);
                cmd.Parameters.AddWithValue("@produktId", produktId);
                cmd.Parameters.AddWithValue("@nr", nr);
                cmd.Parameters.AddWithValue("@bis", bis);
                cmd.Parameters.AddWithValue("@abDetail", abDetail);
                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    landingTage.Add((r.GetDateTime(0), Dec(r, 1), Dec(r, 2)));
            }
            // The day totals go to ProduktRadarAggregation, which turns them into the DTO's time
            // series.
            ProduktRadarAggregation.BaueZeitreihen(dto, landingTage, bis);

            // Top-Kunden im Hauptzeitraum
            using (var cmd = con.CreateCommand())
            {
                // Only rows with a customer id above 0 are ranked. Ties on quantity are broken by
                // revenue and then by customer id, so the five rows come out in a stable order.
                cmd.CommandText = $@"
SELECT TOP (5)
       e.kunde_id, SUM(e.effektiv_menge) AS menge, SUM(e.effektiv_netto) AS umsatz,
       COUNT(DISTINCT e.dokument_id) AS belege
FROM {ViewName} e
WHERE {"e.firma_id = @firmaId\r\n  AND ((@produktId > 0 AND e.produkt_id = @produktId)\r\n       OR (@nr <> N'' AND LTRIM(RTRIM(e.artikelnr_snapshot)) = @nr))\r\n  AND LTRIM(RTRIM(e.dokument_status)) <> N'Entwurf'\r\n  AND e.rechnungsdatum <= @bis"}
  AND e.rechnungsdatum >= @abHaupt
  AND e.kunde_id > 0
GROUP BY e.kunde_id
ORDER BY menge DESC, umsatz DESC, e.kunde_id;";
                cmd.Parameters.AddWithValue("@firmaId", firmaId);
                cmd.Parameters.AddWithValue("@produktId", produktId);
                cmd.Parameters.AddWithValue("@nr", nr);
                cmd.Parameters.AddWithValue("@bis", bis);
                cmd.Parameters.AddWithValue("@abHaupt", abHaupt);
                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    dto.TopKunden.Add(new ProduktRadarKundeDto
                    {
                        KundeId = Int(r, 0),
                        Menge = Dec(r, 1),
                        UmsatzNetto = Dec(r, 2),
                        Belege = Int(r, 3)
                    });
            }

            // Letzte Verkaufstermine (Belege)
            using (var cmd = con.CreateCommand())
            {
                // Has no lower date bound: these are the eight most recent documents up to bis,
                // whatever the main period. Number, type and customer are taken with MAX per
                // document.
                cmd.CommandText = $@"
SELECT TOP (8)
       e.dokument_id, MAX(e.rechnungsdatum) AS datum, MAX(e.dokument_nr) AS nr,
       MAX(e.dokument_art) AS art, MAX(e.kunde_id) AS kunde,
       SUM(e.effektiv_menge) AS menge, SUM(e.effektiv_netto) AS umsatz
FROM {ViewName} e
WHERE {"e.firma_id = @firmaId\r\n  AND ((@produktId > 0 AND e.produkt_id = @produktId)\r\n       OR (@nr <> N'' AND LTRIM(RTRIM(e.artikelnr_snapshot)) = @nr))\r\n  AND LTRIM(RTRIM(e.dokument_status)) <> N'Entwurf'\r\n  AND e.rechnungsdatum <= @bis"}
GROUP BY e.dokument_id
ORDER BY datum DESC, e.dokument_id DESC;";
                cmd.Parameters.AddWithValue("@firmaId", firmaId);
                cmd.Parameters.AddWithValue("@produktId", produktId);
                cmd.Parameters.AddWithValue("@nr", nr);
                cmd.Parameters.AddWithValue("@bis", bis);
                using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    dto.LetzteVerkaeufe.Add(new ProduktRadarVerkaufDto
                    {
                        DokumentId = Int(r, 0),
                        Datum = r.GetDateTime(1).Date,
                        DokumentNr = Int(r, 2),
                        DokumentArt = Str(r, 3),
                        KundeId = IntN(r, 4),
                        Menge = Dec(r, 5),
                        UmsatzNetto = Dec(r, 6)
                    });
            }

            // Returns the time series, up to five top customers and up to eight recent documents.
            return dto;
        }

        /// <summary>
        /// Monatsverlauf Menge/Umsatz über ein Produkt im Datumsbereich.
        /// Mit <paramref name="artikelNrFallback"/> wird zusätzlich über die Artikelnummer gematcht (wie Preis-Historie).
        /// </summary>
        public async Task<List<ProduktVerkaufsDetailDto>> GetProduktVerkaufsVerlaufAsync(
            int firmaId, int produktId, string? artikelNrFallback,
            DateTime von, DateTime bis, CancellationToken ct = default)
        {
            // One entry per calendar month that has sales; months without sales are missing.
            var list = new List<ProduktVerkaufsDetailDto>();
            // As in LadePreisPunkteAsync, a blank fallback after trimming means the query matches
            // only by produkt_id.
            var artikelNr = artikelNrFallback?.Trim();
            var mitArtikel = !string.IsNullOrEmpty(artikelNr);

            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            // DATEFROMPARTS maps every invoice date to the first of its month, which is both the
            // group key and the period start. The fallback compares the article-number snapshot as
            // stored, without trimming. This query has no Entwurf or Proforma filter.
            cmd.CommandText = mitArtikel
                ? @"
SELECT DATEFROMPARTS(YEAR(e.rechnungsdatum), MONTH(e.rechnungsdatum), 1) AS periode_start,
       SUM(e.effektiv_menge) AS menge,
       SUM(e.effektiv_netto) AS umsatz_netto
FROM dbo.vw_StatistikPositionEffektiv e
WHERE e.firma_id = @firmaId
  AND (e.produkt_id = @produktId OR e.artikelnr_snapshot = @artikelNr)
  AND e.rechnungsdatum >= @von AND e.rechnungsdatum <= @bis
GROUP BY DATEFROMPARTS(YEAR(e.rechnungsdatum), MONTH(e.rechnungsdatum), 1)
ORDER BY 1;"
                : @"
SELECT DATEFROMPARTS(YEAR(e.rechnungsdatum), MONTH(e.rechnungsdatum), 1) AS periode_start,
       SUM(e.effektiv_menge) AS menge,
       SUM(e.effektiv_netto) AS umsatz_netto
FROM dbo.vw_StatistikPositionEffektiv e
WHERE e.firma_id = @firmaId AND e.produkt_id = @produktId
  AND e.rechnungsdatum >= @von AND e.rechnungsdatum <= @bis
GROUP BY DATEFROMPARTS(YEAR(e.rechnungsdatum), MONTH(e.rechnungsdatum), 1)
ORDER BY 1;";
            cmd.Parameters.AddWithValue("@firmaId", firmaId);
            cmd.Parameters.AddWithValue("@produktId", produktId);
            // Both bounds are taken as midnight and are inclusive, so a range ending mid-month
            // still yields that month's partial total.
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            if (mitArtikel)
                cmd.Parameters.AddWithValue("@artikelNr", artikelNr!);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // The label uses German month abbreviations whatever the current culture.
                var start = r.GetDateTime(0);
                var menge = Dec(r, 1);
                var umsatz = Dec(r, 2);
                // The average price is 0 when the month's quantity is 0.
                list.Add(new ProduktVerkaufsDetailDto
                {
                    PeriodeStart = start,
                    PeriodeLabel = start.ToString("MMM yyyy", CultureInfo.GetCultureInfo("de-DE")),
                    Menge = menge,
                    UmsatzNetto = umsatz,
                    DurchschnittspreisNetto = menge != 0m ? umsatz / menge : 0m
                });
            }
            return list;
        }

        // ------------------------------------------------------------- Helfer ---

        /// <summary>Radar-eigene Zusatzfilter (Kategorie/Suchbegriff).</summary>
        private static string BuildProduktRadarExtras(SqlCommand cmd, ProduktRadarFilter f)
        {
            // Returns an empty string when neither option is set, so nothing is added to roh's
            // WHERE clause.
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(f.Kategorie))
            {
                // The category must match the snapshot exactly; it is not trimmed and not matched
                // by pattern.
                sb.Append(" AND e.kategorie_snapshot = @kategorie");
                cmd.Parameters.AddWithValue("@kategorie", f.Kategorie);
            }
            if (!string.IsNullOrWhiteSpace(f.Suchbegriff))
            {
                sb.Append(" AND (e.artikelnr_snapshot LIKE @such OR e.bezeichnung_snapshot LIKE @such)");
                // The trimmed search term is wrapped in percent signs, so it matches anywhere in
                // the article number or the name.
                cmd.Parameters.AddWithValue("@such", "%" + f.Suchbegriff.Trim() + "%");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The clause always starts with WHERE and the firm condition, then adds one AND for each
        /// filter value that is set, and registers each parameter on cmd at the same time. Both
        /// dates are cut to midnight and are inclusive, so von and bis on the same day select that
        /// single day. Blank category and document type strings count as not set.
        /// </summary>
        private static string BuildWhere(SqlCommand cmd, StatistikFilter f)
        {
            var sb = new StringBuilder("WHERE e.firma_id = @firmaId");
            cmd.Parameters.AddWithValue("@firmaId", f.FirmaId);

            if (f.VonDatum.HasValue)
            {
                sb.Append(" AND e.rechnungsdatum >= @von");
                cmd.Parameters.AddWithValue("@von", f.VonDatum.Value.Date);
            }
            if (f.BisDatum.HasValue)
            {
                sb.Append(" AND e.rechnungsdatum <= @bis");
                cmd.Parameters.AddWithValue("@bis", f.BisDatum.Value.Date);
            }
            if (f.KundeId.HasValue)
            {
                sb.Append(" AND e.kunde_id = @kundeId");
                cmd.Parameters.AddWithValue("@kundeId", f.KundeId.Value);
            }
            if (f.ProduktId.HasValue)
            {
                sb.Append(" AND e.produkt_id = @produktId");
                cmd.Parameters.AddWithValue("@produktId", f.ProduktId.Value);
            }
            if (!string.IsNullOrWhiteSpace(f.Kategorie))
            {
                sb.Append(" AND e.kategorie_snapshot = @kategorie");
                cmd.Parameters.AddWithValue("@kategorie", f.Kategorie);
            }
            if (!string.IsNullOrWhiteSpace(f.DokumentArt))
            {
                sb.Append(" AND e.dokument_art = @dokumentArt");
                cmd.Parameters.AddWithValue("@dokumentArt", f.DokumentArt);
            }
            if (f.BenutzerId.HasValue)
            {
                sb.Append(" AND e.erstellt_von_benutzer_id = @benutzerId");
                cmd.Parameters.AddWithValue("@benutzerId", f.BenutzerId.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A new filter with the same values, so callers can set KundeId or ProduktId on the copy
        /// without changing the caller's object.
        /// </summary>
        private static StatistikFilter Clone(StatistikFilter f) => new StatistikFilter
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

        // Summen können je nach Spalten-/Provider-Typ als decimal/int/long zurückkommen —
        // Convert statt hartem GetDecimal-Cast.
        private static decimal Dec(SqlDataReader r, int i)
            => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);

        /// <summary>
        /// Unlike Dec, this keeps NULL as null, so "no margin data" can be told apart from a margin
        /// of zero.
        /// </summary>
        private static decimal? DecN(SqlDataReader r, int i)
            => r.IsDBNull(i) ? (decimal?)null : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);

        /// <summary>
        /// Maps NULL to 0; Convert throws if the database value does not fit into an int.
        /// </summary>
        private static int Int(SqlDataReader r, int i)
            => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);

        /// <summary>
        /// Keeps NULL as null, which marks groups without a customer or product id.
        /// </summary>
        private static int? IntN(SqlDataReader r, int i)
            => r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);

        /// <summary>
        /// Any non-null value is turned into text through ToString, so numeric columns can be read
        /// as strings too; NULL gives an empty string.
        /// </summary>
        private static string Str(SqlDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetValue(i)?.ToString() ?? "";

        /// <summary>
        /// Null for NULL, so empty aggregates such as MIN and MAX of dates over no rows come back
        /// as null rather than a default date.
        /// </summary>
        private static DateTime? DtN(SqlDataReader r, int i)
            => r.IsDBNull(i) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(i), CultureInfo.InvariantCulture);
    }
}
