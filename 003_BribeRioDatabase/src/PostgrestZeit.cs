using System;

namespace BribeRio.Database
{
    /// <summary>
    /// Vereinheitlicht Datums- und Zeitwerte, bevor sie an PostgREST gehen.
    /// Maßstab ist UTC; Datumsfelder werden nie umgerechnet.
    /// </summary>
    public static class PostgrestZeit
    {
        /// <summary>Zeitstempel, berechnet in UTC übergeben.</summary>
        public static DateTime AlsUtc(DateTime wert)
        {
            switch (wert.Kind)
            {
                case DateTimeKind.Utc:
                    return wert;
                case DateTimeKind.Local:
                    return wert.ToUniversalTime();
                // Unspecified counts as local time, e.g. 12:00 in UTC+2 is stored as 10:00 UTC.
                default:
                    // Unspezifiziert: als lokale Zeit werten.
                    return DateTime.SpecifyKind(wert, DateTimeKind.Local).ToUniversalTime();
            }
        }

        public static DateTime? AlsUtc(DateTime? wert) =>
            wert.HasValue ? AlsUtc(wert.Value) : (DateTime?)null;

        /// <summary>Zeitstempel mit Offset, als UTC übergeben.</summary>
        public static DateTime AlsUtc(DateTimeOffset wert)
        {
            return wert.UtcDateTime;
        }

        public static DateTime? AlsUtc(DateTimeOffset? wert) =>
            wert.HasValue ? AlsUtc(wert.Value) : (DateTime?)null;

        /// <summary>DATE-Spalten nur nach UTC normalisieren, niemals verschieben.</summary>
        public static DateTime AlsDatum(DateTime wert) =>
            DateTime.SpecifyKind(wert.Date, DateTimeKind.Utc);

        public static DateTime? AlsDatum(DateTime? wert) =>
            wert.HasValue ? AlsDatum(wert.Value) : (DateTime?)null;
    }
}
