using System;

namespace BribeRio.SharedModels;

/// <summary>
/// Übertragung von Kalendertagen (Date im PostgreSQL-Sinn) über postgrest-csharp.
/// Senden: der Tag wird als UTC-Mitternacht (<see cref="DateTimeKind.Utc"/>) übergeben.
/// Lesen: der gespeicherte Wert wird um 12 Stunden verschoben und auf den Tag gekürzt
/// (<see cref="DateTimeKind.Unspecified"/>), damit Zeitzonenoffsets den Kalendertag nicht verschieben.
/// </summary>
public static class PostgrestKalendertag
{
    /// <summary>
    /// Keeps AddHours(12) below DateTime.MaxValue; values at or above this bound are returned
    /// unchanged.
    /// </summary>
    private static readonly DateTime Obergrenze = DateTime.MaxValue.AddHours(-12);

    /// <summary>
    /// The time of day is dropped: 23:30 becomes 00:00 of the same day, marked as UTC.
    /// </summary>
    public static DateTime Senden(DateTime tag) => DateTime.SpecifyKind(tag.Date, DateTimeKind.Utc);

    public static DateTime? Senden(DateTime? tag)
    {
        if (tag is null)
        {
            return null;
        }
        return Senden(tag.Value);
    }

    public static DateTime Lesen(DateTime gespeichert)
    {
        if (gespeichert < Obergrenze)
        {
            // A midnight shifted by a zone offset of under 12 hours stays on its day. For example,
            // 22:00 of the previous day becomes 10:00, whose date is the intended day.
            return DateTime.SpecifyKind(gespeichert.AddHours(12).Date, DateTimeKind.Unspecified);
        }
        return gespeichert;
    }

    public static DateTime? Lesen(DateTime? gespeichert)
    {
        if (gespeichert is null)
        {
            return null;
        }
        return Lesen(gespeichert.Value);
    }
}
