/*
 * Derives purchase statistics and the sales margin for one product from its purchase rows.
 * EinkaufKennzahlenCalculator.Compute filters the rows and finds the latest, the quantity-weighted
 * average, the cheapest and dearest rows and the main supplier. It then prices the margin against
 * the net selling price and returns everything as an immutable EinkaufKennzahlen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels;

/// <summary>
/// Kennzahlen über die EK-Historie eines Produkts für die Einkaufsliste:
/// Letzter EK (netto), Letzter Einkauf am, Ø/Min/Max EK, Gesamtmenge, Hauptlieferant, Marge.
/// </summary>
public sealed class EinkaufKennzahlen
{
    /// <summary>
    /// The nullable values stay null when there are no rows; GesamtMenge is then 0 and the strings
    /// are empty.
    /// </summary>
    public decimal? LetzterEkNetto { get; init; }
    public DateTime? LetzterEinkaufAm { get; init; }
    public decimal? DurchschnittEkNetto { get; init; }
    public decimal? MinEkNetto { get; init; }
    public string MinEkLieferant { get; init; } = "";
    public decimal? MaxEkNetto { get; init; }
    public string MaxEkLieferant { get; init; } = "";
    public decimal GesamtMenge { get; init; }
    public string Hauptlieferant { get; init; } = "";

    public decimal? MargeBetrag { get; init; }
    public decimal? MargeProzent { get; init; }
}

/// <summary>
/// Berechnung der Einkaufs-Kennzahlen aus den EK-Zeilen eines Produkts.
/// </summary>
public static class EinkaufKennzahlenCalculator
{
    public static EinkaufKennzahlen Compute(
        IReadOnlyCollection<ProduktEinkaufZeile> zeilen,
        decimal verkaufspreisNetto,
        decimal fallbackEkNetto = 0m)
    {
        // A null collection and null entries are dropped, so null or empty input yields no history
        // instead of an exception.
        var liste = (zeilen ?? Array.Empty<ProduktEinkaufZeile>())
            .Where(z => z != null)
            .ToList();

        decimal? letzterEk = null;
        DateTime? letzterAm = null;
        decimal? avg = null;
        decimal? minEk = null;
        decimal? maxEk = null;
        string minLf = "";
        string maxLf = "";
        decimal gesamtMenge = 0m;
        string hauptlieferant = "";

        if (liste.Count > 0)
        {
            gesamtMenge = liste.Sum(z => z.Menge);

            // Rows without Datum sort as DateTime.MinValue and so come last; among equal dates,
            // the stable sort keeps the first row in input order.
            var letzter = liste
                .OrderByDescending(z => z.Datum ?? DateTime.MinValue)
                .First();
            letzterEk = letzter.EkPreisNetto;
            letzterAm = letzter.Datum;

            // Weighted by quantity when total quantity is positive, e.g. 10 at 2.00 and 30 at 3.00
            // give 110 / 40 = 2.75; otherwise it is a plain mean of the prices.
            avg = gesamtMenge > 0
                ? Math.Round(liste.Sum(z => z.Menge * z.EkPreisNetto) / gesamtMenge, 2)
                : Math.Round(liste.Average(z => z.EkPreisNetto), 2);

            // Ties on price keep input order, so the first cheapest and the first dearest row
            // supply the supplier names.
            var min = liste.OrderBy(z => z.EkPreisNetto).First();
            var max = liste.OrderByDescending(z => z.EkPreisNetto).First();
            minEk = min.EkPreisNetto;
            minLf = min.LieferantName ?? "";
            maxEk = max.EkPreisNetto;
            maxLf = max.LieferantName ?? "";

            // Groups by trimmed supplier name, skips blank names and picks the name with the
            // largest summed quantity, or empty if every name is blank.
            hauptlieferant = liste
                .GroupBy(z => (z.LieferantName ?? "").Trim())
                .Where(g => g.Key.Length > 0)
                .OrderByDescending(g => g.Sum(z => z.Menge))
                .Select(g => g.Key)
                .FirstOrDefault() ?? "";
        }

        // The latest purchase price wins; the fallback is used only when there is no history, and
        // only when it is positive.
        var ekFuerMarge = letzterEk
            ?? (fallbackEkNetto > 0m ? fallbackEkNetto : (decimal?)null);

        decimal? marge = ekFuerMarge.HasValue
            ? verkaufspreisNetto - ekFuerMarge.Value
            : null;

        // The percentage needs a positive selling price to avoid dividing by zero, e.g. a selling
        // price of 10.00 and a purchase price of 7.50 give 2.50 and 25.0 percent.
        decimal? margeProz = ekFuerMarge.HasValue && verkaufspreisNetto > 0m
            ? Math.Round((verkaufspreisNetto - ekFuerMarge.Value) / verkaufspreisNetto * 100m, 1)
            : null;

        return new EinkaufKennzahlen
        {
            LetzterEkNetto = letzterEk,
            LetzterEinkaufAm = letzterAm,
            DurchschnittEkNetto = avg,
            MinEkNetto = minEk,
            MinEkLieferant = minLf,
            MaxEkNetto = maxEk,
            MaxEkLieferant = maxLf,
            GesamtMenge = gesamtMenge,
            Hauptlieferant = hauptlieferant,
            MargeBetrag = marge,
            MargeProzent = margeProz
        };
    }
}
