using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Auftrag fuer einen Reservierungsausgleich.
/// </summary>
public sealed class ReservierungsAusgleichAuftrag
{
    public int FirmaId { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an order built without products enumerates as empty rather
    /// than null.
    /// </summary>
    public IReadOnlyList<int> ProduktIds { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Text fields default to empty strings; BenutzerId stays null when no user is given.
    /// </summary>
    public string Ursache { get; init; } = "";
    public string BezugTyp { get; init; } = "";
    public string BezugNummer { get; init; } = "";
    public Guid VorgangId { get; init; }
    public Guid? BenutzerId { get; init; }
    public string BenutzerName { get; init; } = "";
}

/// <summary>
/// Ergebnis eines Reservierungsausgleichs.
/// </summary>
/// <param name="Status">Der Ausgang des Ausgleichs.</param>
/// <param name="Produkte">Anzahl der beteiligten Artikel.</param>
/// <param name="Aenderungen">Anzahl der Aenderungen.</param>
public sealed record ReservierungsAusgleichErgebnis(string Status, int Produkte, int Aenderungen, bool MigrationFehlt = false)
{
    /// <summary>
    /// Ausgleich wurde nicht ausgeführt, weil die Bestandsverwaltung noch nicht migriert ist.
    /// Ein leerer Status ist hier unzulässig, weil er wie ein abgeschlossener Ausgleich aussähe.
    /// </summary>
    public static ReservierungsAusgleichErgebnis OhneMigration() => new("migration_fehlt", Produkte: 0, Aenderungen: 0, MigrationFehlt: true);
}
