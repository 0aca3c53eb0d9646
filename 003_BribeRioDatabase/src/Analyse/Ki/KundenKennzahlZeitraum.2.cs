namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Loest einen Zeitraum-Wert (aus dem Katalog) in konkrete Datums-Grenzen auf.
///
/// Bewusst REIN funktional: "jetzt" wird als Parameter uebergeben — kein
/// DateTime.Now im Inneren. So sind die Grenzen reproduzierbar, testbar und
/// ohne Datenbank pruefbar.
/// </summary>
public static class KundenKennzahlZeitraum
{
    /// <summary>
    /// Grenzen eines Zeitraum-Werts relativ zu "jetzt".
    /// </summary>
    public static (DateTime? Von, DateTime? Bis) Aufloesen(string wert, DateTime jetzt)
    {
        // Upper bounds are exclusive: e.g. on 15.03.2024, letzte_12_monate is 15.03.2023 up to
        // 16.03.2024, so today is included. An unknown value throws, so the value should already
        // have been checked against the catalogue.
        return wert.ToLowerInvariant() switch
        {
            "gesamt" => (null, null),
            "letzte_12_monate" => (jetzt.Date.AddMonths(-12), jetzt.Date.AddDays(1)),
            "dieses_jahr" => (new DateTime(jetzt.Year, 1, 1), new DateTime(jetzt.Year + 1, 1, 1)),
            "vorjahr" => (new DateTime(jetzt.Year - 1, 1, 1), new DateTime(jetzt.Year, 1, 1)),
            _ => throw new ArgumentOutOfRangeException(nameof(wert), wert, "Unbekannter Zeitraum.")
        };
    }
}
