/*
 * Derives two per-customer labels: an ABC class from revenue totals and an activity level from
 * document dates. Both methods return a dictionary from customer id to a text label, and each
 * depends only on its inputs and the given current time.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// C#-Ableitungen; SQL bleibt generisch. Schwellen/Regeln:
/// EPS = 0,005; A &lt; 80 %, B &lt; 95 %, sonst C; Verloren &gt; 365 Tage, Inaktiv &gt; 180 Tage,
/// sonst Neu/Reaktiviert/Aktiv.
/// </summary>
public static class KundenKennzahlAbleitungen
{
    private const decimal Eps = 0.005m;

    /// <summary>Kumulierter Rang nach Umsatz (absteigend): 0 / 80 / 95 → Text.</summary>
    public static Dictionary<int, object> AbcKlassen(IReadOnlyDictionary<int, decimal> umsatzJeKunde)
    {
        var result = new Dictionary<int, object>();
        // Customers with revenue at or below Eps get no class at all.
        var sortiert = umsatzJeKunde.Where(x => x.Value > Eps).OrderByDescending(x => x.Value).ToList();
        var summe = sortiert.Sum(x => x.Value);
        // This guard also prevents the division by zero in the share calculation.
        if (summe <= Eps) return result;
        decimal kumuliert = 0m;
        foreach (var (kundeId, umsatz) in sortiert)
        {
            // The share counts only revenue before this customer, so the largest customer is
            // always A; for revenues 70, 20 and 10, the shares before each are 0, 70 and 90,
            // giving A, A, B.
            var anteil = kumuliert / summe * 100m;
            result[kundeId] = anteil < 80m ? "A" : anteil < 95m ? "B" : "C";
            kumuliert += umsatz;
        }
        return result;
    }

    /// <summary>Aktiv/Neu/Reaktiviert/Verloren/Inaktiv aus Belegdaten.</summary>
    public static Dictionary<int, object> Aktivitaet(
        IReadOnlyList<(int KundeId, DateTime Datum, DateTime Referenzdatum, DateTime? VorLetzter, int Anzahl)> belege,
        IReadOnlyDictionary<int, decimal> umsatzDiesesJahr, DateTime jetzt)
    {
        var result = new Dictionary<int, object>();
        const int AktivBis = 180, VerlorenAb = 365;
        foreach (var b in belege)
        {
            // The days since Referenzdatum are floored at 0, so a future date counts as today:
            // more than 365 days gives Verloren, 181 to 365 gives Inaktiv.
            var tage = Math.Max(0, (int)(jetzt.Date - b.Referenzdatum.Date).TotalDays);
            string stufe;
            if (tage > VerlorenAb) stufe = "Verloren";
            else if (tage > AktivBis) stufe = "Inaktiv";
            else
            {
                // Neu takes precedence and requires Datum in the current year plus positive
                // revenue this year; Reaktiviert requires at most 90 days, at least two documents
                // and a gap of more than 365 days between the previous and the reference date.
                var neu = b.Datum.Year == jetzt.Year && umsatzDiesesJahr.TryGetValue(b.KundeId, out var u) && u > 0;
                var reakt = tage <= 90 && b.Anzahl >= 2 && b.VorLetzter.HasValue
                    && (b.Referenzdatum.Date - b.VorLetzter.Value.Date).TotalDays > 365;
                stufe = neu ? "Neu" : reakt ? "Reaktiviert" : "Aktiv";
            }
            // If a customer id appears twice, the later entry overwrites the earlier one.
            result[b.KundeId] = stufe;
        }
        return result;
    }
}
