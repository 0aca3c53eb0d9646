using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Beleg;

/// <summary>
/// Ergebnis des Lieferanten-Vergleichs — Grundlage der Ausreißer-Warnung
/// in der Belegprüfung.
/// </summary>
public sealed class LieferantHistorieErgebnis
{
    /// <summary>Anzahl Historienbelege im Vergleichszeitraum.</summary>
    public int AnzahlBelegeZeitraum { get; init; }

    /// <summary>Anzahl aller Historienbelege des Lieferanten.</summary>
    public int AnzahlBelegeGesamt { get; init; }

    /// <summary>Durchschnitt der Brutto-Beträge im Zeitraum.</summary>
    public decimal DurchschnittBrutto { get; init; }

    /// <summary>
    /// Abweichung des aktuellen Betrags vom Durchschnitt in Prozent
    /// (200 = dreimal so hoch); null, wenn nicht berechenbar.
    /// </summary>
    public decimal? AbweichungProzent { get; init; }

    /// <summary>Ist der aktuelle Betrag ein auffälliger Ausreißer?</summary>
    public bool IstAusreisser { get; init; }

    /// <summary>Wirkt der Lieferant wiederkehrend (Regelmäßigkeit erkannt)?</summary>
    public bool IstWiederkehrendVerdacht { get; init; }

    /// <summary>Geschätztes Rechnungs-Intervall in Tagen (Median).</summary>
    public int? IntervallTage { get; init; }

    /// <summary>Jüngster Historienbeleg.</summary>
    public BelegModel? LetzterBeleg { get; init; }
}

/// <summary>
/// Vergleicht den aktuellen Rechnungsbetrag mit der Historie desselben
/// Lieferanten — lokal, ohne KI-Request. Grundlage der Ausreißer-Warnung
/// (Abweichung vom Durchschnitt ab 40 % in beide Richtungen) und der
/// wiederkehrend-Erkennung.
/// </summary>
public static class LieferantHistorieStatistik
{
    public const int StandardZeitraumMonate = 6;
    public const decimal StandardAusreisserSchwelleProzent = 40m;

    private const int MinBelegeFuerVergleich = 3;
    private const int MinBelegeFuerWiederkehrend = 3;
    private const decimal BetragToleranzAnteil = 0.25m;
    private const double IntervallToleranzAnteil = 0.3;

    public static LieferantHistorieErgebnis Berechne(
        decimal neuBrutto,
        DateTime neuDatum,
        IReadOnlyList<BelegModel> historie,
        int zeitraumMonate = StandardZeitraumMonate,
        decimal ausreisserSchwelleProzent = StandardAusreisserSchwelleProzent)
    {
        // Belege without amount or date are dropped before counting, so they neither affect the
        // average nor the intervals.
        var sortiert = (historie ?? Array.Empty<BelegModel>())
            .Where(b => b is not null && b.Brutto > 0 && b.Rechnungsdatum != DateTime.MinValue)
            .OrderBy(b => b.Rechnungsdatum)
            .ToList();

        // Without an invoice date the period ends today.
        var stichtag = neuDatum == DateTime.MinValue ? DateTime.Today : neuDatum.Date;
        // At least one month is used, even if zero or a negative value is passed.
        var von = stichtag.AddMonths(-Math.Max(1, zeitraumMonate));
        var imZeitraum = sortiert
            .Where(b => b.Rechnungsdatum.Date >= von && b.Rechnungsdatum.Date <= stichtag)
            .ToList();

        decimal durchschnitt = 0m;
        decimal? abweichung = null;
        var ausreisser = false;
        // With fewer than three belege in the period the average stays 0 and no deviation is
        // computed.
        if (imZeitraum.Count >= MinBelegeFuerVergleich)
        {
            durchschnitt = Math.Round(imZeitraum.Average(b => b.Brutto), 2, MidpointRounding.AwayFromZero);
            if (durchschnitt > 0 && neuBrutto > 0)
            {
                // The deviation is rounded to whole percent before comparing, e.g. 100 against
                // 71.50 gives 39.86, rounded to 40, which is an outlier at the 40 % threshold.
                abweichung = Math.Round((neuBrutto - durchschnitt) / durchschnitt * 100m, 0, MidpointRounding.AwayFromZero);
                ausreisser = Math.Abs(abweichung.Value) >= ausreisserSchwelleProzent;
            }
        }

        // Recurrence looks at the whole history, not only the comparison period.
        var (wiederkehrend, intervall) = PruefeWiederkehrend(sortiert);

        return new LieferantHistorieErgebnis
        {
            AnzahlBelegeZeitraum = imZeitraum.Count,
            AnzahlBelegeGesamt = sortiert.Count,
            DurchschnittBrutto = durchschnitt,
            AbweichungProzent = abweichung,
            IstAusreisser = ausreisser,
            IstWiederkehrendVerdacht = wiederkehrend,
            IntervallTage = wiederkehrend ? intervall : null,
            LetzterBeleg = sortiert.LastOrDefault(),
        };
    }

    /// <summary>
    /// Wiederkehrend: >= 3 Belege, regelmäßige Abstände (Median zwischen
    /// 5 und 100 Tagen, 30 %-Toleranz, mindestens 4 Tage) UND ähnliche
    /// Beträge (max. 25 % Streuung um den Mittelwert).
    /// </summary>
    private static (bool ok, int? intervallTage) PruefeWiederkehrend(List<BelegModel> sortiert)
    {
        if (sortiert.Count < MinBelegeFuerWiederkehrend)
        {
            return (false, null);
        }

        var intervalle = new List<double>();
        for (var i = 1; i < sortiert.Count; i++)
        {
            intervalle.Add((sortiert[i].Rechnungsdatum.Date - sortiert[i - 1].Rechnungsdatum.Date).TotalDays);
        }

        // Three belege always give two intervals, so this only guards a lower minimum.
        if (intervalle.Count < 2)
        {
            return (false, null);
        }

        var median = Median(intervalle);
        if (median < 5 || median > 100)
        {
            return (false, null);
        }

        // Tolerance is 30 % of the median but at least 4 days, e.g. median 7 allows 3 to 11 days.
        var toleranz = Math.Max(median * IntervallToleranzAnteil, 4);
        if (intervalle.Any(iv => Math.Abs(iv - median) > toleranz))
        {
            return (false, null);
        }

        var mittel = sortiert.Average(b => b.Brutto);
        if (mittel <= 0)
        {
            return (false, null);
        }

        // Every amount must lie within 25 % of the mean, e.g. mean 100 allows 75 to 125.
        if (sortiert.Max(b => Math.Abs(b.Brutto - mittel)) > mittel * BetragToleranzAnteil)
        {
            return (false, null);
        }

        return (true, (int)Math.Round(median));
    }

    private static double Median(List<double> werte)
    {
        var s = werte.OrderBy(x => x).ToList();
        var n = s.Count;
        // An even count takes the mean of the two middle values.
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
    }
}
