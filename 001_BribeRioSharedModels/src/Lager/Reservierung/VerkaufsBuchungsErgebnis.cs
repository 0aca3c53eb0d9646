using System;
using System.Collections.Generic;


namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Ergebnis einer Verkaufsbuchung mit den strukturierten Buchungsdaten.
/// </summary>
public sealed class VerkaufsBuchungsErgebnis
{
    public string Status { get; init; } = "";

    /// <summary>
    /// Comparison is exact and case-sensitive, so only the literal lowercase status "fehlbestand"
    /// counts as a shortfall.
    /// </summary>
    public bool IstFehlbestand => Status == "fehlbestand";

    /// <summary>
    /// Ergebnis, falls die Warenausgangs-Migration nicht eingespielt ist.
    /// </summary>
    public static VerkaufsBuchungsErgebnis OhneMigration() => new()
    {
        Status = "migration_fehlt",
        MigrationFehlt = true
    };

    /// <summary>true, wenn die Warenausgangs-Migration nicht eingespielt ist.</summary>
    public bool MigrationFehlt { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a result built without bookings is never null and can be
    /// enumerated directly.
    /// </summary>
    public IReadOnlyList<VerkaufsBuchung> Buchungen { get; init; } = Array.Empty<VerkaufsBuchung>();

    /// <summary>Positionen, für die kein Bestand vorhanden war.</summary>
    public IReadOnlyList<VerkaufsFehlmenge> Fehlmengen { get; init; } = Array.Empty<VerkaufsFehlmenge>();

    /// <summary>
    /// Product IDs with no stock at all; empty unless the producer fills it.
    /// </summary>
    public IReadOnlyList<int> OhneBestand { get; init; } = Array.Empty<int>();

    public IReadOnlyList<VerkaufsLieferung> Lieferungen { get; init; } = Array.Empty<VerkaufsLieferung>();
}
