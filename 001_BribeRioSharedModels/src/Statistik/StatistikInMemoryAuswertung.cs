/*
 * Computes sales statistics in memory from invoice position rows that were already loaded. Most
 * public methods first narrow the rows through Filter or through firm, date and product
 * conditions. They then group the rows by month, product or customer and sum the effective
 * quantity, net, gross and margin values supplied by StatistikEffektivHelper. Margin percentages
 * divide the margin only by the net revenue of rows that carry a margin, so rows without a margin
 * do not dilute the rate. All methods are static and keep no shared state, so they can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// In-Memory-Auswertungen aus vorab ermittelten Statistik-Positionszeilen.
    /// </summary>
    public static class StatistikInMemoryAuswertung
    {
        /// <summary>
        /// Evaluated lazily, so every enumeration of the result applies the filter predicate to the
        /// input again.
        /// </summary>
        public static IEnumerable<StatistikPositionZeile> Filter(IEnumerable<StatistikPositionZeile> zeilen, StatistikFilter filter)
            => zeilen.Where(z => StatistikEffektivHelper.PasstStatistikFilter(z, filter));

        public static List<ProduktVerkaufsAnalyseDto> ProduktRadarAnalyse(IEnumerable<StatistikPositionZeile> alle, ProduktRadarFilter filter)
            => ProduktRadarAggregation.Analysiere(alle, filter);

        public static ProduktRadarDetailDto ProduktRadarDetail(
            IEnumerable<StatistikPositionZeile> alle,
            int firmaId,
            int produktId,
            string? artikelNr,
            DateTime bis,
            int zeitraumTage)
            => ProduktRadarAggregation.Detail(alle, firmaId, produktId, artikelNr, bis, zeitraumTage);

        /// <summary>Monatliche Verkaufsreihe für ein Produkt im Zeitraum.</summary>
        public static List<ProduktVerkaufsDetailDto> ProduktVerlaufMonatlich(
            IEnumerable<StatistikPositionZeile> alle,
            int firmaId,
            int produktId,
            string? artikelNrFallback,
            DateTime von,
            DateTime bis)
        {
            // Only the date parts are compared, so a bis value with a time of day still includes
            // the whole last day.
            var vonD = von.Date;
            var bisD = bis.Date;
            return alle
                .Where(z => z.FirmaId == firmaId
                            && z.Rechnungsdatum.Date >= vonD && z.Rechnungsdatum.Date <= bisD
                            && StatistikEffektivHelper.PasstProduktFilter(z, produktId, artikelNrFallback))
                .GroupBy(z => new DateTime(z.Rechnungsdatum.Year, z.Rechnungsdatum.Month, 1))
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    // The monthly group key is the first of the month, so rows from the 3rd and
                    // the 28th of a month fall into the same bucket.
                    decimal m = g.Sum(StatistikEffektivHelper.EffektivMenge);
                    // Months without any matching row produce no entry, so the series can have
                    // gaps.
                    decimal n = g.Sum(StatistikEffektivHelper.EffektivNetto);
                    return new ProduktVerkaufsDetailDto
                    {
                        PeriodeStart = g.Key,
                        PeriodeLabel = g.Key.ToString("MMM yyyy", CultureInfo.GetCultureInfo("de-DE")),
                        Menge = m,
                        UmsatzNetto = n,
                        DurchschnittspreisNetto = m != 0 ? n / m : 0
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Rows are grouped by calendar year and month and ordered chronologically. AnzahlBelege
        /// counts distinct document ids, so a document with five positions counts once. MargeNetto
        /// adds only the margins that are present and yields 0 when no row has one.
        /// </summary>
        public static List<RevenuePeriodDto> UmsatzProMonat(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter)
            => Filter(alle, filter)
                .GroupBy(z => new { z.Rechnungsdatum.Year, z.Rechnungsdatum.Month })
                .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                .Select(g => new RevenuePeriodDto
                {
                    Jahr = g.Key.Year,
                    Monat = g.Key.Month,
                    AnzahlBelege = g.Select(z => z.DokumentId).Distinct().Count(),
                    UmsatzNetto = g.Sum(StatistikEffektivHelper.EffektivNetto),
                    UmsatzBrutto = g.Sum(StatistikEffektivHelper.EffektivBrutto),
                    MargeNetto = g.Select(StatistikEffektivHelper.EffektivMarge).Where(m => m.HasValue).Select(m => m!.Value).Sum()
                })
                .ToList();

        /// <summary>
        /// Unlike UmsatzProMonat, a month whose rows all lack a margin gets MargeNetto null instead
        /// of 0.
        /// </summary>
        public static List<MarginPeriodDto> MargeProMonat(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter)
            => Filter(alle, filter)
                .GroupBy(z => new { z.Rechnungsdatum.Year, z.Rechnungsdatum.Month })
                .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                .Select(g =>
                {
                    decimal u = g.Sum(StatistikEffektivHelper.EffektivNetto);
                    decimal? marge = g.Any(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                        ? g.Sum(z => StatistikEffektivHelper.EffektivMarge(z) ?? 0m)
                        : null;
                    // The rate base contains only the net revenue of rows that have a margin:
                    // margin 20 on net 100 plus a 50 net row without margin gives 20 %, not about
                    // 13.3 %.
                    decimal umsatzMitMarge = g.Where(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                        .Sum(StatistikEffektivHelper.EffektivNetto);
                    var row = new MarginPeriodDto
                    {
                        Jahr = g.Key.Year,
                        Monat = g.Key.Month,
                        UmsatzNetto = u,
                        MargeNetto = marge
                    };
                    // MargeProzent stays null when there is no margin or when the margin-bearing
                    // net revenue sums to zero, which avoids a division by zero.
                    row.MargeProzent = marge.HasValue && umsatzMitMarge != 0 ? marge.Value / umsatzMitMarge * 100m : null;
                    return row;
                })
                .ToList();

        public static UmsatzKennzahlenDto UmsatzKennzahlen(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter)
        {
            // The filtered rows are materialised once because they are enumerated several times
            // below.
            var zeilen = Filter(alle, filter).ToList();
            decimal? marge = zeilen.Any(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                ? zeilen.Sum(z => StatistikEffektivHelper.EffektivMarge(z) ?? 0m)
                : null;
            decimal umsatzMitMarge = zeilen.Where(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                .Sum(StatistikEffektivHelper.EffektivNetto);
            var kpi = new UmsatzKennzahlenDto
            {
                Netto = zeilen.Sum(StatistikEffektivHelper.EffektivNetto),
                Brutto = zeilen.Sum(StatistikEffektivHelper.EffektivBrutto),
                MargeNetto = marge
            };
            kpi.MargeProzent = marge.HasValue && umsatzMitMarge != 0 ? marge.Value / umsatzMitMarge * 100m : null;
            return kpi;
        }

        /// <summary>
        /// Rows without a positive ProduktId are dropped. Article number and description come from
        /// the first row of each group.
        /// </summary>
        public static List<TopProductDto> TopProdukte(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter, int top, bool nachMarge)
        {
            IEnumerable<TopProductDto> gruppiert = Filter(alle, filter)
                .Where(z => z.ProduktId.HasValue && z.ProduktId.Value > 0)
                .GroupBy(z => z.ProduktId!.Value)
                .Select(g =>
                {
                    decimal? marge = g.Any(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                        ? g.Sum(z => StatistikEffektivHelper.EffektivMarge(z) ?? 0m)
                        : null;
                    decimal umsatzM = g.Where(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                        .Sum(StatistikEffektivHelper.EffektivNetto);
                    var p = new TopProductDto
                    {
                        ProduktId = g.Key,
                        ArtikelNr = g.Select(z => z.ArtikelNrSnapshot).FirstOrDefault() ?? "",
                        Bezeichnung = g.Select(z => z.BezeichnungSnapshot).FirstOrDefault() ?? "",
                        VerkaufteMenge = g.Sum(StatistikEffektivHelper.EffektivMenge),
                        UmsatzNetto = g.Sum(StatistikEffektivHelper.EffektivNetto),
                        MargeNetto = marge
                    };
                    p.MargeProzent = marge.HasValue && umsatzM != 0 ? marge.Value / umsatzM * 100m : null;
                    return p;
                });

            // When ranking by margin, products with a null margin rank as if their margin were 0.
            gruppiert = nachMarge
                ? gruppiert.OrderByDescending(x => x.MargeNetto ?? 0)
                : gruppiert.OrderByDescending(x => x.UmsatzNetto);

            // A top value of zero or less falls back to 10 entries.
            return gruppiert.Take(top <= 0 ? 10 : top).ToList();
        }

        /// <summary>
        /// Only rows with a customer id are counted, and AnzahlBelege counts distinct documents per
        /// customer.
        /// </summary>
        public static List<TopCustomerDto> TopKunden(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter, int top, bool nachMarge)
        {
            IEnumerable<TopCustomerDto> gruppiert = Filter(alle, filter)
                .Where(z => z.KundeId.HasValue)
                .GroupBy(z => z.KundeId!.Value)
                .Select(g => new TopCustomerDto
                {
                    KundeId = g.Key,
                    AnzahlBelege = g.Select(z => z.DokumentId).Distinct().Count(),
                    UmsatzNetto = g.Sum(StatistikEffektivHelper.EffektivNetto),
                    MargeNetto = g.Any(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                        ? g.Sum(z => StatistikEffektivHelper.EffektivMarge(z) ?? 0m)
                        : null
                });

            gruppiert = nachMarge
                ? gruppiert.OrderByDescending(x => x.MargeNetto ?? 0)
                : gruppiert.OrderByDescending(x => x.UmsatzNetto);

            // As in TopProdukte, a non-positive top means 10.
            return gruppiert.Take(top <= 0 ? 10 : top).ToList();
        }

        /// <summary>
        /// Returns the slowest-moving products when slow is set and the best-selling products
        /// otherwise, measured against today's date.
        /// </summary>
        public static List<SalesFrequencyDto> Verkaufsfrequenz(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter, int top, bool slow)
        {
            var heute = DateTime.Today;
            IEnumerable<SalesFrequencyDto> ranking = Filter(alle, filter)
                .Where(z => z.ProduktId.HasValue && z.ProduktId.Value > 0)
                .GroupBy(z => z.ProduktId!.Value)
                .Select(g =>
                {
                    // The first and last sale dates span the whole filtered period of a product,
                    // not the time up to today.
                    DateTime letzter = g.Max(z => z.Rechnungsdatum.Date);
                    DateTime ersterVerkauf = g.Min(z => z.Rechnungsdatum.Date);
                    // belege counts distinct sale dates, not documents, so two invoices issued on
                    // the same day count once.
                    int belege = g.Select(z => z.Rechnungsdatum.Date).Distinct().Count();
                    // The cycle is the span divided by the number of gaps: sales on the 1st, 11th
                    // and 21st give 20 / 2 = 10 days, so the next sale is expected on the 31st.
                    // With a single sale date there is no cycle, and the value is null.
                    double? zyklusTage = belege <= 1 ? null : (letzter - ersterVerkauf).TotalDays / Math.Max(1, belege - 1);
                    // The value is clamped at 0, so rows dated after today never produce a
                    // negative age.
                    int seitLetztem = Math.Max(0, (heute - letzter).Days);
                    return new SalesFrequencyDto
                    {
                        ProduktId = g.Key,
                        ArtikelNr = g.Select(z => z.ArtikelNrSnapshot).FirstOrDefault() ?? "",
                        Bezeichnung = g.Select(z => z.BezeichnungSnapshot).FirstOrDefault() ?? "",
                        VerkaufteMenge = g.Sum(StatistikEffektivHelper.EffektivMenge),
                        LetzterVerkauf = letzter,
                        TageSeitLetztemVerkauf = seitLetztem,
                        DurchschnittTageZwischenVerkaeufen = zyklusTage,
                        ErwarteterNaechsterVerkauf = zyklusTage.HasValue ? letzter.AddDays(zyklusTage.Value) : null
                    };
                });

            ranking = slow
                ? ranking.OrderByDescending(x => x.TageSeitLetztemVerkauf)
                : ranking.OrderByDescending(x => x.VerkaufteMenge);

            // A non-positive top falls back to 20 entries here, not 10.
            return ranking.Take(top <= 0 ? 20 : top).ToList();
        }

        /// <summary>Preis-/Rabatt-/Marge-Historie pro Zeile.<br/>Quell-DTO: <see cref="ProductPriceHistoryPointDto"/>.</summary>
        public static List<ProductPriceHistoryPointDto> PreisHistorie(
            IEnumerable<StatistikPositionZeile> alle,
            int firmaId,
            int produktId,
            DateTime von,
            DateTime bis,
            string? artikelNrFallback)
        {
            // Produces one point per matching row, without aggregation, so corrections and
            // cancellations appear as separate points.
            var vonD = von.Date;
            var bisD = bis.Date;
            var roh = new List<ProductPriceHistoryPointDto>();
            foreach (var z in alle.Where(x => x.FirmaId == firmaId)
                         .Where(x => x.Rechnungsdatum.Date >= vonD && x.Rechnungsdatum.Date <= bisD)
                         .Where(x => StatistikEffektivHelper.PasstProduktFilter(x, produktId, artikelNrFallback)))
            {
                decimal mA = z.Menge;
                // Net and gross are multiplied by Vorzeichen, which gives correction or
                // cancellation rows a negative amount.
                decimal nettoA = z.ZeileNetto * z.Vorzeichen;
                decimal bruttoA = z.ZeileBrutto * z.Vorzeichen;
                decimal? ekN = z.EkNettoSnapshot;
                // The unit price is derived from the signed line total: net 99.99 over quantity 3
                // gives 33.33. A zero quantity falls back to the stored unit price.
                decimal epN = mA != 0 ? nettoA / mA : z.EinzelpreisNetto;
                decimal epB = mA != 0 ? bruttoA / mA : z.EinzelpreisBrutto;
                // The margin amount and percentage come from ProductPriceCalculator, using the
                // signed net, the purchase price snapshot and the unsigned quantity.
                var (dbBetrag, dbProzent) = ProductPriceCalculator.BerechneMarge(nettoA, ekN, mA);

                roh.Add(new ProductPriceHistoryPointDto
                {
                    Datum = z.Rechnungsdatum,
                    DokumentNr = z.DokumentNr.ToString(CultureInfo.InvariantCulture),
                    DokumentId = z.DokumentId,
                    EinzelpreisNetto = Math.Round(epN, 2, MidpointRounding.AwayFromZero),
                    EinzelpreisBrutto = Math.Round(epB, 2, MidpointRounding.AwayFromZero),
                    Menge = mA * z.Vorzeichen,
                    RabattProzent = z.RabattProzent,
                    ZeileNetto = nettoA,
                    EkNettoSnapshot = ekN,
                    MargeBetrag = dbBetrag,
                    MargeProzent = dbProzent,
                    DokumentArt = z.DokumentArt,
                    Quelle = z.Quelle,
                    IstKorrekturOderStorno = z.Vorzeichen < 0
                });
            }
            // Points are sorted by date, and by document id within the same date, so the order is
            // stable within a day.
            return roh.OrderBy(p => p.Datum).ThenBy(p => p.DokumentId).ToList();
        }

        /// <summary>
        /// Builds revenue and margin figures for today, the week, the month and the year for one
        /// firm, plus counts of open and paid invoices.
        /// </summary>
        public static StatisticsDashboardDto DashboardSummary(
            IEnumerable<StatistikPositionZeile> alle,
            int firmaId,
            IEnumerable<Dokument> rechnungenOffenBezahlt)
        {
            var heute = DateTime.Today;
            // The week covers seven days including today: if today is the 10th, it starts on the
            // 4th.
            var wochenBeginn = heute.AddDays(-6);
            var monatsBeginn = new DateTime(heute.Year, heute.Month, 1);
            var jahresBeginn = new DateTime(heute.Year, 1, 1);
            var firma = alle.Where(z => z.FirmaId == firmaId);

            // Without a bis value the range has no upper bound, so every row dated on or after ab
            // is included.
            decimal Summe(DateTime ab, DateTime? bis = null)
                => firma.Where(z => z.Rechnungsdatum.Date >= ab && (bis == null || z.Rechnungsdatum.Date <= bis.Value))
                    .Sum(StatistikEffektivHelper.EffektivNetto);

            // Returns null when no row in the range has a margin, so the dashboard can show no
            // value instead of a zero margin.
            decimal? Marge(DateTime ab, DateTime? bis = null)
            {
                var zeilen = firma.Where(z => z.Rechnungsdatum.Date >= ab && (bis == null || z.Rechnungsdatum.Date <= bis.Value)).ToList();
                return zeilen.Any(z => StatistikEffektivHelper.EffektivMarge(z).HasValue)
                    ? zeilen.Sum(z => StatistikEffektivHelper.EffektivMarge(z) ?? 0m)
                    : null;
            }

            var kpi = new StatisticsDashboardDto
            {
                UmsatzHeute = Summe(heute, heute),
                UmsatzWoche = Summe(wochenBeginn),
                UmsatzMonat = Summe(monatsBeginn),
                UmsatzJahr = Summe(jahresBeginn),
                MargeHeute = Marge(heute, heute),
                MargeWoche = Marge(wochenBeginn),
                MargeMonat = Marge(monatsBeginn),
                MargeJahr = Marge(jahresBeginn)
            };

            foreach (var dok in rechnungenOffenBezahlt)
            {
                // Only documents whose DokumentTyp equals "Rechnung" are counted, ignoring case;
                // every other document type is skipped.
                if (!string.Equals(dok.DokumentTyp, "Rechnung", StringComparison.OrdinalIgnoreCase)) continue;
                if (dok.Bezahlt) kpi.BezahlteRechnungen++;
                else
                {
                    kpi.OffeneRechnungen++;
                    // The open amount adds the gross value of each unpaid invoice.
                    kpi.OffeneRechnungenBetrag += dok.Brutto;
                }
            }

            return kpi;
        }

        /// <summary>
        /// Only rows whose discount is strictly above the threshold are kept. Rows without a
        /// product are grouped together under key 0 and reported with ProduktId null.
        /// </summary>
        public static List<StatisticWarningDto> RabattWarnungen(IEnumerable<StatistikPositionZeile> alle, StatistikFilter filter, decimal schwelle)
        {
            return Filter(alle, filter)
                .Where(z => z.RabattProzent > schwelle)
                .GroupBy(z => z.ProduktId ?? 0)
                .Select(g => new StatisticWarningDto
                {
                    Art = StatistikWarnungArt.HoherRabatt,
                    ProduktId = g.Key > 0 ? g.Key : null,
                    Bezeichnung = (g.First().ArtikelNrSnapshot + " — " + g.First().BezeichnungSnapshot).Trim(' ', '—'),
                    Meldung = $"Ø-Rabatt {g.Average(x => x.RabattProzent):N1} % über {g.Count()} Position(en)",
                    Schweregrad = g.Average(x => x.RabattProzent) >= schwelle * 2 ? 2 : 1
                })
                .OrderByDescending(w => w.Schweregrad)
                .Take(200)
                .ToList();
        }
    }
}
