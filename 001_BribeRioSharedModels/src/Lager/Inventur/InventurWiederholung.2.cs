namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Das Wiederholungsverhalten des Inventur-Uploads: vorübergehende Fehler werden bis zu drei Mal versucht, mit einer Wartezeit dazwischen.
/// Rein für sich: kein HTTP, keine Datenbank.
/// </summary>
public static class InventurWiederholung
{
    /// <summary>
    /// Total attempts including the first one, so at most two retries follow a failure.
    /// </summary>
    public const int Versuche = 3;

    /// <summary>
    /// Ein Fehler, der beim nächsten Versuch verschwinden kann: kein Statuscode (Netzwerkfehler), Zeitüberschreitung (408), zu viele Anfragen (429) und was im 5xx-Bereich liegt.
    /// Alle übrigen Statuscodes gelten als endgültige Ablehnung.
    /// </summary>
    public static bool IstVoruebergehend(int? statusCode) =>
        statusCode is null or 408 or 429 || (statusCode is { } c && c >= 500);

    /// <summary>500 ms vor dem zweiten Aufschlag, 2 s vor dem dritten.</summary>
    public static TimeSpan Wartezeit(int versuchNr) => versuchNr <= 1 ? TimeSpan.FromMilliseconds(500) : TimeSpan.FromSeconds(2);

    /// <summary>
    /// versuchNr is the number of the attempt that just failed, starting at 1. Example: failure on
    /// attempt 1 waits 500 ms, on attempt 2 waits 2 s, on attempt 3 gives up.
    /// </summary>
    public static WiederholPlan Plane(int versuchNr, int? statusCode, bool wiederholsicher)
    {
        // Non-idempotency is checked first, so even a network error with no status code is never
        // retried for such an operation.
        if (!wiederholsicher)
            return WiederholPlan.Nein("Der Vorgang ist nicht wiederholsicher — ein zweiter Versuch könnte doppelt wirken.");
        if (!IstVoruebergehend(statusCode))
            return WiederholPlan.Nein($"Der Server hat mit {statusCode} endgültig abgelehnt; eine Wiederholung ändert daran nichts.");
        // Checked after the status test, so the final attempt with a permanent rejection reports
        // the rejection rather than giving up.
        if (versuchNr >= Versuche)
            return WiederholPlan.Nein($"Nach {Versuche} Versuchen aufgegeben.");
        return new WiederholPlan(true, Wartezeit(versuchNr), $"Versuch {versuchNr} von {Versuche} fehlgeschlagen, es wird erneut versucht.");
    }
}
