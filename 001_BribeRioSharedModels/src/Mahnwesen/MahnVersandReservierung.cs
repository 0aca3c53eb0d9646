using System;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Ein Reservierungsstand so, wie er aus der Datenbank kam.</summary>
public sealed record MahnVersandReservierung(
    long Id,
    int MahnbelegId,
    Guid VorgangId,
    string Status,
    string Zweck,
    string Arbeitsplatz,
    string Bearbeiter,
    Guid? UserId,
    DateTime ReserviertAmUtc,
    DateTime GeaendertAmUtc,
    int Version)
{
    public bool IstReserviert => Status == MahnVersandReservierungStatus.Reserviert;
    public bool IstVersendet => Status == MahnVersandReservierungStatus.Versendet;
    public bool IstFreigegeben => Status == MahnVersandReservierungStatus.Freigegeben;

    /// <summary>
    /// Wie lange eine Reservierung offen sein darf, bevor sie als verwaist gilt:
    /// zehn Minuten.
    /// </summary>
    public static readonly TimeSpan VerwaistNach = TimeSpan.FromMinutes(10);

    /// <summary>
    /// <c>true</c> nur auf einem reservierten Stand, der mindestens
    /// <see cref="VerwaistNach"/> (oder die angegebene Schwelle) alt ist. Lokale
    /// Zeiten werden vorher nach UTC umgerechnet.
    /// </summary>
    public static bool IstVerwaist(MahnVersandReservierung? stand, DateTime utcJetzt,
        TimeSpan? schwelle = null)
    {
        if (stand is null || !stand.IstReserviert) return false;
        // Only Local values are converted. Utc and Unspecified values are taken as UTC already.
        var jetzt = utcJetzt.Kind == DateTimeKind.Local ? utcJetzt.ToUniversalTime() : utcJetzt;
        var gesperrt = stand.ReserviertAmUtc.Kind == DateTimeKind.Local
            ? stand.ReserviertAmUtc.ToUniversalTime()
            : stand.ReserviertAmUtc;
        // Example: reserved at 10:00 and checked at 10:10, the age is exactly ten minutes and
        // already counts as orphaned because of >=. A reservation time in the future gives a
        // negative age and never counts.
        return (jetzt - gesperrt) >= (schwelle ?? VerwaistNach);
    }
}
