/*
 * Carries a carrier's tracking answer. It records whether and when delivery happened, the last
 * update, the expected date and the bounds of the delivery window, plus the list of tracking
 * events, each with time and status code.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Versand;

/// <summary>Sendungsstatus, wie ihn der Carrier meldet.</summary>
public class TrackingResult
{
    public bool IstZugestellt { get; set; }
    public DateTime? ZugestelltAm { get; set; }
    public DateTime? LetzteAktualisierung { get; set; }
    public DateTime? VoraussichtlicheZustellung { get; set; }
    public DateTime? ZustellfensterVon { get; set; }
    public DateTime? ZustellfensterBis { get; set; }
    public List<TrackingEvent> Events { get; set; } = new();
}

/// <summary>Ein einzelnes Ereignis der Sendungsverfolgung.</summary>
public class TrackingEvent
{
    public DateTime? Zeitstempel { get; set; }
    public string? StatusCode { get; set; }
}
