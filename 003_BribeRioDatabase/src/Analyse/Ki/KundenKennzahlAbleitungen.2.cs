namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Abgeleitete Kennzahlen: ABC-Klasse und Aktivitätsstatus.
///
/// Bewusst REIN funktional — keine DB-, kein Async-Abhängigkeit. So lassen sich
/// die Schwellenwert-Regeln ohne Datenbank testen.
/// </summary>
public static class KundenKennzahlAbleitungen
{
    // Toleranz gegen Decimal-Rundung: darunter gilt ein Umsatz als nicht vorhanden.
    private const decimal Eps = 0.005m;

    /// <summary>
    /// ABC je Kunde nach kumuliertem Umsatzanteil: A = bis 80 %, B = 80–95 %,
    /// C = die restlichen 5 %.
    /// </summary>
    public static Dictionary<int, object> AbcKlassen(IReadOnlyDictionary<int, decimal> umsatzJeKunde)
    {
        var ergebnis = new Dictionary<int, object>();
        // Customers with revenue at or below Eps, including zero and negative, get no class at
        // all.
        var sortiert = umsatzJeKunde
            .Where(x => x.Value > Eps)
            .OrderByDescending(x => x.Value)
            .ToList();
        var gesamt = sortiert.Sum(x => x.Value);
        // Guards against division by zero when nobody has revenue.
        if (gesamt <= Eps) return ergebnis;

        decimal kumuliert = 0m;
        foreach (var (kundeId, umsatz) in sortiert)
        {
            // Klasse nach dem Anteil VOR den eigenen Umsatz (kumulativer Anteil
            // am Gesamtumsatz) — der größte Kunde ist somit immer Klasse A,
            // auch wenn er schon allein über 80 % liegt.
            var vorher = kumuliert / gesamt * 100m;
            // Example with revenues 70, 20, 10 (total 100): shares before are 0 %, 70 %, 90 %,
            // giving A, A, B. A customer reaching exactly 80 % before is B.
            ergebnis[kundeId] = vorher < 80m ? "A" : vorher < 95m ? "B" : "C";
            kumuliert += umsatz;
        }
        return ergebnis;
    }

    /// <summary>
    /// Aktivitätsstatus nach LETZTEM Beleg. Grenzen: aktiv ≤ 180, inaktiv 181–365,
    /// verloren &gt; 365 Tage. Neu = aktiv + letztes Projekt in diesem Kalenderjahr
    /// + Umsatz in diesem Jahr. Reaktiviert = letzter Beleg höchstens 90 Tage alt +
    /// davor &gt; 365 Tage Pause + mind. zwei Belege — die Zwei-Belege-Regel
    /// verhindert, dass ein einzelner Nachzügler-Beleg nach einer Verlust-Phase als
    /// „Reaktivierung" erscheint.
    ///
    /// „Jetzt" ist bewusst ein Parameter (kein DateTime.Now intern), damit die
    /// Grenzen reproduzierbar und testbar bleiben; der Aufrufer reicht HEUTE rein.
    /// </summary>
    public static Dictionary<int, object> Aktivitaet(
        IReadOnlyList<(int KundeId, DateTime LetzterProjekt, DateTime Letzt,
                       DateTime? Vorletzt, int Anzahl)> belege,
        IReadOnlyDictionary<int, decimal> umsatzDiesesJahr,
        DateTime jetzt)
    {
        var ergebnis = new Dictionary<int, object>();
        foreach (var b in belege)
        {
            // Dates in the future are clamped to 0 days, so they count as active.
            var tage = Math.Max(0, (int)(jetzt.Date - b.Letzt.Date).TotalDays);
            string status;
            // Boundaries: exactly 365 days is still Inactive, exactly 180 still Active.
            if (tage > 365) status = "Verloren";
            else if (tage > 180) status = "Inaktiv";
            else
            {
                // "Neu" checks only the calendar year of the last project and positive revenue
                // this year; it takes priority over "Reaktiviert".
                var hatUmsatzJahr = b.LetzterProjekt.Year == jetzt.Year
                                    && umsatzDiesesJahr.TryGetValue(b.KundeId, out var u)
                                    && u > 0m;
                // Example: last receipt 30 days ago, previous one 400 days before that, at least
                // two receipts, gives Reaktiviert. The gap is measured between receipts, not from
                // today.
                var reaktiviert = tage <= 90
                                  && b.Anzahl >= 2
                                  && b.Vorletzt != null
                                  && (b.Letzt.Date - b.Vorletzt.Value.Date).TotalDays > 365;
                status = hatUmsatzJahr ? "Neu" : reaktiviert ? "Reaktiviert" : "Aktiv";
            }
            ergebnis[b.KundeId] = status;
        }
        return ergebnis;
    }
}
