/*
 * Holds the outcome of the open-reservation comparison for display; lists not set at creation
 * default to empty arrays.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>Ergebnis des Offen-Vergleichs für Dashboard/Anzeige.</summary>
public sealed class ReservierungsAbgleichErgebnis
{
    public string Status { get; init; } = "";

    public IReadOnlyList<ReservierungsPositionsStand> Positionen { get; init; } =
        Array.Empty<ReservierungsPositionsStand>();

    public bool MigrationFehlt { get; init; }

    public IReadOnlyList<ReservierungsUebergangen> Uebergangen { get; init; } =
        Array.Empty<ReservierungsUebergangen>();

    /// <summary>
    /// Shortcut for a missing migration: sets the status code and flag together, leaving both lists
    /// empty.
    /// </summary>
    public static ReservierungsAbgleichErgebnis OhneMigration() =>
        new()
        {
            Status = "migration_fehlt",
            MigrationFehlt = true,
        };
}
