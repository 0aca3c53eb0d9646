/*
 * Builds a closing summary for an inventory area by copying the counts from the shared metrics and
 * finding the latest completion time across all completed sessions of the given places. Null
 * places, null session lists and null sessions are skipped, so only the metrics argument is
 * mandatory.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>Kampagnenmodell: der Abschluss eines Bereichs – die registrierten
/// Platz-KampagnenStände plus die Platz-Kennzahlen (<see cref="InventurKennzahlen"/>).</summary>
public sealed record InventurBereichsAbschluss(
    bool VollstaendigGeprueft,
    int PositionenGesamt,
    int Gezaehlt,
    int Geprueft,
    int Abweichungen,
    int AbweichungenGeklaert,
    int? OffeneNachzaehlungen,
    DateTime? GebuchtAmUtc)
{
    /// <summary>Baut den Abschluss aus den Platz-KampagnenStaenden und der geteilten Kennzahlen-
    /// Berechnung.</summary>
    public static InventurBereichsAbschluss Aus(
        IEnumerable<InventurKampagnenPlatzStand> plaetze,
        InventurKennzahlen kennzahlen)
    {
        ArgumentNullException.ThrowIfNull(kennzahlen);
        // Stays null when no completed session carries a timestamp, and becomes GebuchtAmUtc.
        DateTime? zuletztAbgeschlossenUtc = null;
        foreach (var sitzung in (plaetze ?? [])
                     .Where(p => p?.Sitzungen != null)
                     .SelectMany(p => p.Sitzungen!)
                     .Where(s => s is not null && s.Status == InventurStatus.Abgeschlossen))
        {
            if (!sitzung.AbgeschlossenAm.HasValue)
                continue;
            // An Unspecified kind is taken as already UTC (10:00 stays 10:00 UTC), while Local
            // values are converted.
            var utc = sitzung.AbgeschlossenAm.Value.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(sitzung.AbgeschlossenAm.Value, DateTimeKind.Utc)
                : sitzung.AbgeschlossenAm.Value.ToUniversalTime();
            // Keeps the maximum, so the order of places and sessions does not matter.
            if (zuletztAbgeschlossenUtc is null || utc > zuletztAbgeschlossenUtc.Value)
                zuletztAbgeschlossenUtc = utc;
        }

        // Resolved deviations: 5 deviations with 2 unresolved give 3, and 2 with 4 unresolved are
        // clamped to 0.
        return new InventurBereichsAbschluss(
            kennzahlen.VollstaendigGeprueft,
            kennzahlen.PositionenGesamt,
            kennzahlen.Gezaehlt,
            kennzahlen.Geprueft,
            kennzahlen.Abweichungen,
            // Ohne Angabe zu ungeklaerten Abweichungen gilt jede Abweichung als geklaert.
            Math.Max(0, kennzahlen.Abweichungen - (kennzahlen.Ungeklaert ?? 0)),
            kennzahlen.OffeneNachzaehlungen,
            zuletztAbgeschlossenUtc);
    }
}
