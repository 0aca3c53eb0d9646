namespace BribeRio.SharedModels.Nutzung;

/// <summary>
/// Grenzen der Zählfenster in UTC: die Sitzung (5 Stunden), die Woche ab Montag 00:00 und der
/// Kalendermonat. Ein Zählreset schneidet Sitzung und Woche ab, den Monat nicht.
/// </summary>
public static class NutzungsFensterGrenzen
{
    public const int SitzungsStunden = 5;

    /// <summary>Aufrufe ab diesem Zeitpunkt gehören zur laufenden Sitzung: 5 Stunden zurück, nicht vor dem Reset.</summary>
    public static DateTime SitzungsSchnittUtc(DateTime jetztUtc, DateTime? resetUtc)
    {
        var schnitt = jetztUtc.AddHours(-SitzungsStunden);
        return resetUtc is { } reset && reset > schnitt ? reset : schnitt;
    }

    /// <summary>Montag 00:00 UTC der laufenden Woche.</summary>
    public static DateTime WochenbeginnUtc(DateTime jetztUtc)
    {
        int seitMontag = ((int)jetztUtc.DayOfWeek + 6) % 7;
        return DateTime.SpecifyKind(jetztUtc.Date.AddDays(-seitMontag), DateTimeKind.Utc);
    }

    /// <summary>Der Wochenbeginn oder, wenn später, der Reset.</summary>
    public static DateTime WirksamerWochenbeginnUtc(DateTime jetztUtc, DateTime? resetUtc)
    {
        var beginn = WochenbeginnUtc(jetztUtc);
        return resetUtc is { } reset && reset > beginn ? reset : beginn;
    }

    /// <summary>Der 1. des laufenden Monats, 00:00 UTC.</summary>
    public static DateTime MonatsbeginnUtc(DateTime jetztUtc) =>
        new DateTime(jetztUtc.Year, jetztUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
}
