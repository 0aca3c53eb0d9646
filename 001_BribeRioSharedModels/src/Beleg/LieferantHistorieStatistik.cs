using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Beleg
{
    /// <summary>
    /// Historien-/Plausibilitaetsmetriken eines neuen Belegs gegenueber den bisherigen
    /// Belegen desselben Lieferanten.
    /// </summary>
    public static class LieferantHistorieStatistik
    {
        public const int StandardZeitraumMonate = 6;

        /// <summary>Standard-Schwelle fuer [Ausreisser?]: ab dieser prozentualen Abweichung
        /// zum Durchschnittsbetrag im Vergleichszeitraum.</summary>
        public static readonly decimal StandardAusreisserSchwelleProzent = 40m;

        /// <summary>Ein Durchschnittswert ist erst ab so vielen Belegen im Vergleichszeitraum
        /// aussagekraeftig genug.</summary>
        private const int MinBelegeFuerVergleich = 3;

        private const int MinBelegeFuerWiederkehrend = 3;

        /// <summary>Abweichung der Intervalle vom Median bis zu diesem Anteil gilt noch als
        /// regelmaessig (mit Mindest-Toleranz von 4 Tagen).</summary>
        private const double IntervallToleranzAnteil = 0.30;

        /// <summary>Betraege gelten ab dieser relativen Abweichung vom Durchschnitt als
        /// "variabel"; darueber entfaellt die [Wiederkehrend?]-Markierung.</summary>
        private static readonly decimal BetragToleranzAnteil = 0.25m;

        /// <summary>
        /// Berechnet die Metriken zum in Pruefung stehenden Beleg. <paramref name="historie"/> sind
        /// die Belege desselben Lieferanten; Belege ohne Brutto oder Rechnungsdatum werden
        /// ignoriert. <paramref name="neuBrutto"/> und <paramref name="neuDatum"/> sind
        /// Brutto/Rechnungsdatum des in Pruefung stehenden Belegs; der Vergleichszeitraum endet
        /// an dessen Rechnungsdatum (ohne Datum am heutigen Tag).
        /// </summary>
        public static LieferantHistorieErgebnis Berechne(
            decimal neuBrutto, DateTime neuDatum,
            IReadOnlyList<BelegModel> historie,
            int zeitraumMonate = StandardZeitraumMonate,
            decimal ausreisserSchwelleProzent = 40m)
        {
            // Null entries, non-positive amounts and undated documents are dropped. The ascending
            // date order is needed for the interval calculation and for LastOrDefault to return
            // the latest document.
            List<BelegModel> sortiert = (historie ?? Array.Empty<BelegModel>())
                .Where(b => b != null && b.Brutto > 0 && b.Rechnungsdatum > DateTime.MinValue)
                .OrderBy(b => b.Rechnungsdatum)
                .ToList();
            // DateTime.MinValue means no invoice date, so today is used. Only the date part is
            // kept, so the window compares whole days.
            DateTime stichtag = neuDatum == DateTime.MinValue ? DateTime.Today : neuDatum.Date;
            // Math.Max keeps the window at one month or more even when zeitraumMonate is 0 or
            // negative.
            DateTime von = stichtag.AddMonths(-Math.Max(1, zeitraumMonate));
            // Both bounds are inclusive. Documents dated after the reference day stay out of the
            // average but still count for the recurring check, which uses the full list.
            List<BelegModel> imZeitraum = sortiert
                .Where(b => b.Rechnungsdatum.Date >= von
                            && b.Rechnungsdatum.Date <= stichtag)
                .ToList();
            decimal? durchschnitt = null;
            decimal? abweichung = null;
            bool ausreisser = false;
            // With fewer than three documents in the window, the average and deviation stay null
            // and the outlier flag stays false.
            if (imZeitraum.Count >= MinBelegeFuerVergleich)
            {
                durchschnitt = Math.Round(imZeitraum.Average(b => b.Brutto),
                    2, MidpointRounding.AwayFromZero);
                if (durchschnitt > 0 && neuBrutto > 0)
                {
                    // Example: amounts 100, 110 and 120 give an average of 110.00. A new amount of
                    // 160 gives 45.45 %, rounded to 45, which is an outlier at a threshold of 40.
                    abweichung = Math.Round((neuBrutto - durchschnitt.Value)
                                            / durchschnitt.Value * 100m,
                                            0, MidpointRounding.AwayFromZero);
                    // The threshold is inclusive and works in both directions, so -40 % also
                    // counts.
                    ausreisser = Math.Abs(abweichung.Value) >= ausreisserSchwelleProzent;
                }
            }

            (bool wiederkehrend, int? intervall) = PruefeWiederkehrend(sortiert);
            return new LieferantHistorieErgebnis
            {
                AnzahlBelegeZeitraum = imZeitraum.Count,
                AnzahlBelegeGesamt = sortiert.Count,
                DurchschnittBrutto = durchschnitt,
                AbweichungProzent = abweichung,
                IstAusreisser = ausreisser,
                IstWiederkehrendVerdacht = wiederkehrend,
                IntervallTage = wiederkehrend ? intervall : null,
                LetzterBeleg = sortiert.LastOrDefault()
            };
        }

        /// <summary>
        /// Heuristik "wiederkehrender Beleg": ab <see cref="MinBelegeFuerWiederkehrend"/>
        /// Belegen dieses Lieferanten, regelmaessiger Abstand zwischen ihnen
        /// (Median-Intervall 5–100 Tage, Abweichungen bis 30 % bzw. 4 Tage Toleranz) und
        /// konstanter Betrag (Abweichung vom Durchschnitt bis 25 %).
        /// </summary>
        private static (bool wiederkehrend, int? intervallTage) PruefeWiederkehrend(
            List<BelegModel> sortiert)
        {
            if (sortiert.Count < MinBelegeFuerWiederkehrend)
            {
                return (false, null);
            }
            var intervalle = new List<double>();
            for (int i = 1; i < sortiert.Count; i++)
            {
                // Only dates are compared, so two documents on the same day give an interval of 0.
                intervalle.Add((sortiert[i].Rechnungsdatum.Date
                                - sortiert[i - 1].Rechnungsdatum.Date).TotalDays);
            }
            if (intervalle.Count < 2)            // Minimum: 3 Belege = 2 Intervalle
            {
                return (false, null);
            }
            double median = Median(intervalle);
            if (median < 5 || median > 100)
            {
                return (false, null);
            }
            // Example: a median of 30 days allows 9 days of deviation. A median of 10 gives 3,
            // which is raised to the 4-day minimum.
            double toleranz = Math.Max(median * IntervallToleranzAnteil, 4);
            if (intervalle.Any(iv => Math.Abs(iv - median) > toleranz))
            {
                return (false, null);
            }
            // The amount check uses the whole history, not just the comparison window.
            decimal mittel = sortiert.Average(b => b.Brutto);
            if (mittel <= 0)
            {
                return (false, null);
            }
            // Example: with a mean of 100, every amount must lie between 75 and 125.
            if (sortiert.Max(b => Math.Abs(b.Brutto - mittel)) > mittel * BetragToleranzAnteil)
            {
                return (false, null);
            }
            // Math.Round on a double rounds halves to even, so a median of 14.5 becomes 14.
            return (true, (int)Math.Round(median));
        }

        private static double Median(List<double> werte)
        {
            List<double> sortiert = werte.OrderBy(x => x).ToList();
            int n = sortiert.Count;
            // Odd count: the middle value. Even count: the mean of the two middle values. The
            // caller always passes at least two values.
            return n % 2 == 1
                ? sortiert[n / 2]
                : (sortiert[(n / 2) - 1] + sortiert[n / 2]) / 2d;
        }
    }
}
