/*
 * Computes price statistics and warnings for one product from its sales history points.
 * BerechneMarge gives a line margin from a purchase-price snapshot. BerechneSummary drops
 * correction and cancellation points, then derives first and last sale, last, minimum and maximum
 * price, plain and quantity-weighted averages (overall and over 30, 90 and 365 days up to the
 * reference date), totals, average discount and a revenue-weighted margin percentage.
 * BerechneWarnungen reads only a finished summary and flags a last price more than 15 % below the
 * weighted average, and negative or low margins.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace BribeRio.SharedModels.Statistik
{
    public sealed class ProductPriceHistoryPointDto
    {
        public DateTime Datum { get; set; }

        public int DokumentId { get; set; }

        public string DokumentNr { get; set; } = "";

        public string DokumentArt { get; set; } = "";

        public decimal EinzelpreisNetto { get; set; }

        public decimal EinzelpreisBrutto { get; set; }

        public decimal Menge { get; set; }

        public decimal RabattProzent { get; set; }

        public decimal ZeileNetto { get; set; }

        public string Quelle { get; set; } = "";

        public int KundeId { get; set; }

        public string KundeName { get; set; } = "";

        /// <summary>
        /// Null means no purchase price is known; the line's margin then stays null and the line is
        /// left out of the summary's margin average.
        /// </summary>
        public decimal? EkNettoSnapshot { get; set; }

        public decimal? MargeBetrag { get; set; }

        public decimal? MargeProzent { get; set; }

        /// <summary>
        /// Points with this flag set are excluded from every figure in the summary.
        /// </summary>
        public bool IstKorrekturOderStorno { get; set; }
    }

    public sealed class ProductPriceSummaryDto
    {
        public int ProduktId { get; set; }

        public string ProduktName { get; set; } = "";

        public DateTime? ErsterVerkaufAm { get; set; }

        public DateTime? LetzterVerkaufAm { get; set; }

        public decimal? LetzterPreisNetto { get; set; }

        public decimal? MinPreisNetto { get; set; }

        public decimal? MaxPreisNetto { get; set; }

        public decimal? DurchschnittPreisNetto { get; set; }

        public decimal? GewichteterDurchschnittPreisNetto { get; set; }

        public decimal? Durchschnitt30Tage { get; set; }

        public decimal? Durchschnitt90Tage { get; set; }

        public decimal? Durchschnitt365Tage { get; set; }

        public decimal VerkaufteMenge { get; set; }

        public int VerkaufsAnzahl { get; set; }

        public decimal UmsatzNetto { get; set; }

        public decimal? DurchschnittRabatt { get; set; }

        public decimal? DurchschnittMargeProzent { get; set; }
    }

    public sealed class ProductPriceWarningDto
    {
        public ProductPriceWarningType WarningType { get; set; }

        public ProductPriceSeverity Severity { get; set; }

        public string Message { get; set; } = "";

        public decimal? CurrentValue { get; set; }

        public decimal? ReferenceValue { get; set; }
    }

    public static class ProductPriceCalculator
    {
        public static (decimal? MargeBetrag, decimal? MargeProzent) BerechneMarge(
            decimal zeileNetto,
            decimal? ekNettoSnapshot,
            decimal menge)
        {
            if (!ekNettoSnapshot.HasValue)
                return (null, null);

            decimal ekSumme = ekNettoSnapshot.Value * menge;
            decimal betrag = zeileNetto - ekSumme;
            // A zero line total would divide by zero, so the percentage is null while the amount
            // is still returned. Example: net 100, snapshot 30, quantity 2 gives ekSumme 60,
            // betrag 40 and prozent 40; nothing is rounded here.
            decimal? prozent = zeileNetto == 0m ? null : (betrag / zeileNetto) * 100m;
            return (betrag, prozent);
        }

        public static ProductPriceSummaryDto BerechneSummary(
            int produktId,
            string produktName,
            IReadOnlyList<ProductPriceHistoryPointDto> punkte,
            DateTime? heute = null)
        {
            var summary = new ProductPriceSummaryDto
            {
                ProduktId = produktId,
                ProduktName = produktName ?? ""
            };

            if (punkte == null || punkte.Count == 0)
                return summary;

            // The time of day is dropped so the window filters below compare whole dates.
            DateTime stichtag = (heute ?? DateTime.Today).Date;
            List<ProductPriceHistoryPointDto> verkauf = punkte
                .Where(p => !p.IstKorrekturOderStorno)
                .ToList();
            if (verkauf.Count == 0)
                return summary;

            summary.ErsterVerkaufAm = verkauf.Min(p => p.Datum);
            summary.LetzterVerkaufAm = verkauf.Max(p => p.Datum);
            // Sorting by date and then DokumentId means that among sales on the same latest date,
            // the one with the highest document id supplies LetzterPreisNetto.
            ProductPriceHistoryPointDto letzter = verkauf
                .OrderBy(p => p.Datum)
                .ThenBy(p => p.DokumentId)
                .Last();
            summary.LetzterPreisNetto = letzter.EinzelpreisNetto;
            summary.MinPreisNetto = verkauf.Min(p => p.EinzelpreisNetto);
            summary.MaxPreisNetto = verkauf.Max(p => p.EinzelpreisNetto);
            // This is an unweighted mean over sale points, rounded to two places away from zero,
            // so 10.005 becomes 10.01.
            summary.DurchschnittPreisNetto = Math.Round(
                verkauf.Average(p => p.EinzelpreisNetto), 2, MidpointRounding.AwayFromZero);

            summary.GewichteterDurchschnittPreisNetto = GewichteterPreis(verkauf);
            // Window bounds are inclusive: a sale exactly 30 days before the reference date
            // counts. Later-dated points also count, and an empty window yields null.
            summary.Durchschnitt30Tage = GewichteterPreis(
                verkauf.Where(p => p.Datum.Date >= stichtag.AddDays(-30)));
            summary.Durchschnitt90Tage = GewichteterPreis(
                verkauf.Where(p => p.Datum.Date >= stichtag.AddDays(-90)));
            summary.Durchschnitt365Tage = GewichteterPreis(
                verkauf.Where(p => p.Datum.Date >= stichtag.AddDays(-365)));

            summary.VerkaufteMenge = verkauf.Sum(p => p.Menge);
            summary.VerkaufsAnzahl = verkauf.Count;
            summary.UmsatzNetto = verkauf.Sum(p => p.ZeileNetto);
            summary.DurchschnittRabatt = Math.Round(
                verkauf.Average(p => p.RabattProzent), 2, MidpointRounding.AwayFromZero);

            // The margin percentage is weighted by revenue, and only lines with a snapshot add to
            // both sums. Example: line A with net 100 and margin 40 plus line B with net 50 and no
            // snapshot gives 40 / 100 = 40 %.
            decimal margeSumme = 0m;
            decimal umsatzFuerMarge = 0m;
            bool margeVorhanden = false;
            foreach (ProductPriceHistoryPointDto p in verkauf)
            {
                (decimal? betrag, _) = BerechneMarge(p.ZeileNetto, p.EkNettoSnapshot, p.Menge);
                if (!betrag.HasValue)
                    continue;
                margeSumme += betrag.Value;
                umsatzFuerMarge += p.ZeileNetto;
                margeVorhanden = true;
            }

            // The value stays null when no line had a snapshot or when the qualifying revenue sums
            // to zero.
            summary.DurchschnittMargeProzent =
                margeVorhanden && umsatzFuerMarge != 0m
                    ? Math.Round((margeSumme / umsatzFuerMarge) * 100m, 2, MidpointRounding.AwayFromZero)
                    : null;

            return summary;
        }

        public static List<ProductPriceWarningDto> BerechneWarnungen(ProductPriceSummaryDto summary)
        {
            var warnungen = new List<ProductPriceWarningDto>();
            if (summary == null)
                return warnungen;

            if (summary.LetzterPreisNetto is { } letzter
                && summary.GewichteterDurchschnittPreisNetto is { } referenz
                && referenz > 0m)
            {
                // Example: a reference of 10 gives a threshold of 8.50. A last price of 8 is 20 %
                // under and gives Warnung, while 6.50 is 35 % under and gives Kritisch. Exactly
                // 8.50 is not strictly below the threshold and raises nothing.
                decimal schwelle = referenz * (1m - PreisWarnSchwelleProzent / 100m);
                if (letzter < schwelle)
                {
                    decimal prozentUnter = ((referenz - letzter) / referenz) * 100m;
                    var severity = prozentUnter >= 30m
                        ? ProductPriceSeverity.Kritisch
                        : ProductPriceSeverity.Warnung;
                    warnungen.Add(new ProductPriceWarningDto
                    {
                        WarningType = ProductPriceWarningType.PreisUnterDurchschnitt,
                        Severity = severity,
                        CurrentValue = letzter,
                        ReferenceValue = referenz,
                        Message = $"Letzter Verkaufspreis {letzter:N2} € liegt {prozentUnter:N1} % " +
                                  $"unter dem gewichteten Schnitt {referenz:N2} €."
                    });
                }
            }

            if (summary.DurchschnittMargeProzent is { } marge)
            {
                // The else-if makes the negative and low-margin warnings exclusive, and a margin
                // of exactly 5 % triggers neither.
                if (marge < 0m)
                {
                    warnungen.Add(new ProductPriceWarningDto
                    {
                        WarningType = ProductPriceWarningType.NegativeMarge,
                        Severity = ProductPriceSeverity.Kritisch,
                        CurrentValue = marge,
                        ReferenceValue = 0m,
                        Message = $"Negative Durchschnittsmarge ({marge:N1} %) — " +
                                  "Verkauf unter Einkaufspreis."
                    });
                }
                else if (marge < NiedrigMargeSchwelleProzent)
                {
                    warnungen.Add(new ProductPriceWarningDto
                    {
                        WarningType = ProductPriceWarningType.NiedrigeMarge,
                        Severity = ProductPriceSeverity.Warnung,
                        CurrentValue = marge,
                        ReferenceValue = NiedrigMargeSchwelleProzent,
                        Message = $"Sehr niedrige Durchschnittsmarge ({marge:N1} %)."
                    });
                }
            }

            return warnungen;
        }

        /// <summary>
        /// Weights each unit price by its quantity: 2 units at 10 plus 1 unit at 13 gives 33 / 3 =
        /// 11.00. A total quantity of zero, including negative quantities that cancel out, yields
        /// null instead of dividing.
        /// </summary>
        private static decimal? GewichteterPreis(IEnumerable<ProductPriceHistoryPointDto> punkte)
        {
            decimal mengeSumme = 0m;
            decimal umsatzSumme = 0m;
            foreach (ProductPriceHistoryPointDto p in punkte)
            {
                mengeSumme += p.Menge;
                umsatzSumme += p.Menge * p.EinzelpreisNetto;
            }

            return mengeSumme == 0m
                ? null
                : Math.Round(umsatzSumme / mengeSumme, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Both thresholds are percentages: 15 % below the weighted price, and a margin under 5 %.
        /// </summary>
        private const decimal PreisWarnSchwelleProzent = 15m;
        private const decimal NiedrigMargeSchwelleProzent = 5m;
    }
}
