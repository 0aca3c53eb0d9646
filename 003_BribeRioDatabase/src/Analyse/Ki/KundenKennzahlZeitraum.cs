namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Zeitraumauflösung relativ zum übergebenen Zeitpunkt:
/// letzte_12_monate = letzte 12 Monate inklusive heute; dieses_jahr = gesamtes laufendes Kalenderjahr,
/// vorjahr vollständig; gesamt ohne Zeitabgrenzung.
/// </summary>
public static class KundenKennzahlZeitraum
{
    /// <summary>
    /// Bis is always exclusive. For letzte_12_monate on day D, the range runs from D minus 12
    /// months up to the start of D+1. Unknown values throw.
    /// </summary>
    public static (DateTime? Von, DateTime? Bis) Aufloesen(string wert, DateTime jetzt) => wert.ToLowerInvariant() switch
    {
        "gesamt" => (null, null),
        "letzte_12_monate" => (jetzt.Date.AddMonths(-12), jetzt.Date.AddDays(1)),
        "dieses_jahr" => (new DateTime(jetzt.Year, 1, 1), new DateTime(jetzt.Year + 1, 1, 1)),
        "vorjahr" => (new DateTime(jetzt.Year - 1, 1, 1), new DateTime(jetzt.Year, 1, 1)),
        _ => throw new ArgumentOutOfRangeException(nameof(wert), wert, "Unbekannter Zeitraum."),
    };
}
