using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

// Statusmeldungen vom Editor-Dienst an den Desktop.

/// <summary>Ein fertig gespeicherter und berechneter Beleg mit seinem Bruttobetrag.</summary>
public sealed record EditorGespeichert
{
    public int BelegId { get; init; }
    /// <summary>
    /// Omitted text fields stay empty strings, not null.
    /// </summary>
    public string Nummer { get; init; } = "";
    public string Belegart { get; init; } = "";
    public decimal Brutto { get; init; }
    /// <summary>
    /// The record does not fix the DateTime kind, so sender and receiver must agree on local or UTC
    /// time.
    /// </summary>
    public DateTime Zeit { get; init; }
}

/// <summary>Eine einzelne Aenderung: Bereich, Feld, bei Positionen die Position, dazu Alt und
/// Neu (leer bei neu oder geloescht) und ein lesbarer Text.</summary>
public sealed record EditorAenderung
{
    public string Bereich { get; init; } = "";
    public string Feld { get; init; } = "";
    public int? Position { get; init; }
    public string? Schluessel { get; init; }
    public string? Alt { get; init; }
    public string? Neu { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>Ein KI-Schritt im Editor: seine Aenderungen, der Bruttobetrag vorher und nachher
/// sowie der Stand vor und nach dem Schritt.</summary>
public sealed record EditorKiSchritt
{
    public string SchrittId { get; init; } = "";
    public DateTime Zeit { get; init; }
    public string Benutzer { get; init; } = "";
    public string Anlass { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list rather than null. Record equality compares this list by reference,
    /// so equal changes in different lists make two steps unequal.
    /// </summary>
    public IReadOnlyList<EditorAenderung> Aenderungen { get; init; } = Array.Empty<EditorAenderung>();
    public decimal BruttoVorher { get; init; }
    public decimal BruttoNachher { get; init; }
    public string Wirkung { get; init; } = "";
    public string StandVorher { get; init; } = "";
    public string StandNachher { get; init; } = "";

    /// <summary>Der Schritt wurde zurueckgenommen.</summary>
    public bool Zurueckgenommen { get; init; }

    /// <summary>Der Schritt kann zurueckgenommen werden.</summary>
    public bool Ruecknehmbar { get; init; }
}
