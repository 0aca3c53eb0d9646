using System.Linq;

namespace BribeRio.SharedModels.Services
{
    /// <summary>
    /// Rechenvorschrift fuer den Kopfrabatt: <c>round(Summe je Steuersatz × Faktor, 2)</c>,
    /// aufsummiert ueber alle Steuersaetze.
    ///
    /// Statisch, ohne UI-/Persistenz-Bezug.
    /// </summary>
    public static class KopfrabattWirkung
    {
        /// <summary>
        /// Wendet den Kopfrabatt auf gruppierte Summen an. <paramref name="summenJeSteuersatz"/> trennt
        /// die Summen je Steuersatz; jede wird mit dem Rabattfaktor multipliziert und auf zwei
        /// Nachkommastellen gerundet.
        /// </summary>
        public static decimal Anwenden(
            System.Collections.Generic.IEnumerable<decimal> summenJeSteuersatz,
            decimal kopfrabattProzent)
        {
            // A null input is treated as empty, so the result is 0.
            var summen = summenJeSteuersatz ?? System.Linq.Enumerable.Empty<decimal>();

            // Zero or a negative discount returns the plain sum, without any rounding.
            if (kopfrabattProzent <= 0m)
                return System.Linq.Enumerable.Sum(summen);

            // Rounding is done per tax-rate group, not on the total. At 10 %, groups 33.33 and
            // 66.67 give 29.997 → 30.00 and 60.003 → 60.00, so 90.00. decimal Math.Round rounds
            // midpoints to even: 2.345 → 2.34.
            var faktor = 1m - kopfrabattProzent / 100m;
            return System.Linq.Enumerable.Sum(summen, s => System.Math.Round(s * faktor, 2));
        }

        // ----------------------------------------------------------------
        // Netto-/Brutto-Summen je Steuersatz
        // ----------------------------------------------------------------

        /// <summary>
        /// <b>Netto-Modell</b>: rabattierte Summe der Nettobetraege, je Steuersatz gruppiert.
        /// </summary>
        public static decimal AnwendenAufNettosummen(
            System.Collections.Generic.IEnumerable<MengenkorrekturZeilenVorschlag> zeilen,
            decimal kopfrabattProzent)
            => Anwenden(
                (zeilen ?? System.Linq.Enumerable.Empty<MengenkorrekturZeilenVorschlag>())
                    .Where(z => z is not null)
                    .GroupBy(z => z.UmsatzsteuerProzent)
                    .Select(g => g.Sum(z => z.SummeNetto)),
                kopfrabattProzent);

        /// <summary>
        /// <b>Brutto-Modell</b>: rabattierte Summe der Bruttobetraege, je Steuersatz gruppiert.
        /// </summary>
        public static decimal AnwendenAufBruttosummen(
            System.Collections.Generic.IEnumerable<MengenkorrekturZeilenVorschlag> zeilen,
            decimal kopfrabattProzent)
            => Anwenden(
                (zeilen ?? System.Linq.Enumerable.Empty<MengenkorrekturZeilenVorschlag>())
                    .Where(z => z is not null)
                    .GroupBy(z => z.UmsatzsteuerProzent)
                    .Select(g => g.Sum(z => z.SummeBrutto)),
                kopfrabattProzent);
    }
}
