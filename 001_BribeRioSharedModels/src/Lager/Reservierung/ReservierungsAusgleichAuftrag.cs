/*
 * Input for a reservation rebalance whose init-only properties fix the company, operation,
 * affected product ids and user data when the object is created, with empty defaults instead of
 * null.
 */
using System;
using System.Collections.Generic;


namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Inhalt eines Reservierungs-Ausgleichs für die betroffenen Produkte.
/// </summary>
public sealed class ReservierungsAusgleichAuftrag
{
    public int FirmaId { get; init; }
    public Guid VorgangId { get; init; }
    public IReadOnlyList<int> ProduktIds { get; init; } = Array.Empty<int>();
    public Guid? BenutzerId { get; init; }
    public string Ursache { get; init; } = "";
    public string BezugTyp { get; init; } = "";
    public string BezugNummer { get; init; } = "";
    public string BenutzerName { get; init; } = "";
}
