namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Rechnet gespeicherte Zeitstempel der Inventur für die Anzeige in Ortszeit um.
/// </summary>
public static class InventurZeit
{
    /// <summary>Rechnet einen Wert in die Ortszeit des Rechners um. Ein Wert mit
    /// <see cref="DateTimeKind.Local"/> bleibt unverändert; ein Wert mit <see cref="DateTimeKind.Utc"/>
    /// oder ohne Art gilt als UTC.</summary>
    public static DateTime Ortszeit(DateTime wert) => Ortszeit(wert, TimeZoneInfo.Local);

    public static DateTime? Ortszeit(DateTime? wert) => wert.HasValue ? Ortszeit(wert.Value) : null;

    /// <summary>Wie <see cref="Ortszeit(DateTime)"/>, aber mit einer ausdrücklich gewählten Zone.</summary>
    public static DateTime? Ortszeit(DateTime? wert, TimeZoneInfo zone)
        => wert.HasValue ? Ortszeit(wert.Value, zone) : null;

    public static DateTime Ortszeit(DateTime wert, TimeZoneInfo zone)
    {
        if (zone is null) throw new ArgumentNullException(nameof(zone));

        // These boundary values are returned as they are and never shifted by a zone offset, which
        // could otherwise push them past the DateTime range.
        if (wert == DateTime.MinValue || wert == DateTime.MaxValue) return wert;

        if (wert.Kind == DateTimeKind.Local)
        {
            // A local value is returned unchanged for the local zone and converted for any other
            // zone.
            return zone.Equals(TimeZoneInfo.Local) ? wert : TimeZoneInfo.ConvertTime(wert, zone);
        }

        // A value without a kind is relabelled as UTC, not converted. 12:00 becomes 13:00 in a
        // zone at UTC+1.
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(wert, DateTimeKind.Utc), zone);
    }
}
