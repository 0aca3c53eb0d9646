using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Marktpreis-Statistik ueber eBay-Angebote: Median und Quartile statt
    /// Minimum/Durchschnitt. Das Minimum ist oft ein Ausreisser; der Median
    /// traegt das Einkaufs-Urteil.
    /// </summary>
    public sealed class EbayMarktStatistik
    {
        /// <summary>Unter so vielen Angeboten ist die Statistik nicht belastbar.</summary>
        public const int MindestAngebote = 3;

        /// <summary>Unter so vielen Verkaeufern ist die Statistik nicht belastbar.</summary>
        public const int MindestVerkaeufer = 2;

        /// <summary>
        /// Shared empty result; all price fields stay null, so it is never reliable and shows the
        /// no-data text.
        /// </summary>
        public static readonly EbayMarktStatistik Leer = new() { AngebotsAnzahl = 0 };

        public int AngebotsAnzahl { get; init; }
        public decimal? Median { get; init; }
        public decimal? P25 { get; init; }
        public decimal? P75 { get; init; }
        public decimal? Minimum { get; init; }
        public decimal? Maximum { get; init; }
        public int VerkaeuferAnzahl { get; init; }

        /// <summary>Belastbar: mindestens 3 Angebote von ≥ 2 Verkäufern.</summary>
        public bool IstBelastbar => AngebotsAnzahl >= MindestAngebote && VerkaeuferAnzahl >= MindestVerkaeufer;

        /// <summary>
        /// Berechnet aus (Einzelpreis, Verkaeufer) je Angebot —
        /// Null- und Minuspreise scheiden vorher aus.
        /// </summary>
        public static EbayMarktStatistik Berechne(IEnumerable<(decimal Einzelpreis, string Verkaeufer)> angebote)
        {
            // Zero and negative prices are dropped before counting, so they affect neither the
            // offer count nor the seller count.
            var gefiltert = (angebote ?? Enumerable.Empty<(decimal, string)>())
                .Where(a => a.Einzelpreis > 0)
                .ToList();
            if (gefiltert.Count == 0)
            {
                return Leer;
            }
            // Quantil requires ascending order; this sorted list also gives Minimum at index 0 and
            // Maximum at the end.
            var preise = gefiltert.Select(a => a.Einzelpreis).OrderBy(p => p).ToList();
            return new EbayMarktStatistik
            {
                AngebotsAnzahl = preise.Count,
                Median = Quantil(preise, 0.5),
                P25 = Quantil(preise, 0.25),
                P75 = Quantil(preise, 0.75),
                Minimum = preise[0],
                Maximum = preise[^1],
                VerkaeuferAnzahl = gefiltert
                    .Select(a => (a.Verkaeufer ?? "").Trim())
                    .Where(v => v.Length > 0)
                    .Distinct(System.StringComparer.OrdinalIgnoreCase)
                    .Count(),
            };
        }

        /// <summary>
        /// Linear interpoliertes Quantil einer aufsteigend sortierten Liste,
        /// kaufmaennisch auf zwei Stellen gerundet.
        /// </summary>
        public static decimal Quantil(System.Collections.Generic.IReadOnlyList<decimal> aufsteigend, double anteil)
        {
            // A single value is returned unrounded, unlike the other paths; an empty list is never
            // passed from Berechne.
            if (aufsteigend.Count == 1)
            {
                return aufsteigend[0];
            }
            // Example: four prices 10, 20, 30, 40 at 0.25 give position 0.75, so 10 + 10 * 0.75 =
            // 17.50.
            var position = anteil * (aufsteigend.Count - 1);
            var unten = (int)System.Math.Floor(position);
            var oben = (int)System.Math.Ceiling(position);
            if (unten == oben)
            {
                return System.Math.Round(aufsteigend[unten], 2, System.MidpointRounding.AwayFromZero);
            }
            // The double fraction is converted to decimal, so the interpolation itself runs in
            // decimal arithmetic.
            var anteilOben = (decimal)(position - unten);
            return System.Math.Round(aufsteigend[unten] + (aufsteigend[oben] - aufsteigend[unten]) * anteilOben, 2, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>Zeile fuer die Anzeige: Anzahl, Median und Spanne.</summary>
        public string KurzText => AngebotsAnzahl == 0
            ? "Nicht genügend Daten"
            : $"{AngebotsAnzahl} Angebote von {VerkaeuferAnzahl} Verkäufern · " +
              $"Median {Median:N2} · Spanne {P25:N2}–{P75:N2}";
    }
}
