using System;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Schritt-Meldung des Agenten zum Lesen der Forderungen
/// fuer die laufende Sitzung.
/// </summary>
public sealed record ForderungsSchrittMeldung
{
    /// <summary>
    /// Firm, user and session together identify which run this progress message belongs to.
    /// </summary>
    public int    FirmaId     { get; init; }
    public Guid   BenutzerId  { get; init; }
    public long   SitzungId   { get; init; }
    /// <summary>
    /// Defaults to "laeuft", so a message built without a status reports the step as running.
    /// </summary>
    public string Status      { get; init; } = "laeuft";
    /// <summary>Anzahl tatsaechlich ausgewerteter Forderungen.</summary>
    public int Ausgewertet { get; init; }
    /// <summary>Erwartete Anzahl Forderungen.</summary>
    public int Erwartet { get; init; }
}
