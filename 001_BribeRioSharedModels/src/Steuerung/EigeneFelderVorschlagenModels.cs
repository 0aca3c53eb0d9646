/*
 * Immutable records describing a proposal for custom fields in a user layout: one
 * EigeneFelderVorschlagAuftrag groups new fields, changes, deletions and an ordering for a module,
 * and EigeneFelderEintragErgebnis carries the outcome, note and warnings for one entry. Every
 * string defaults to empty and every list to an empty collection, so an unset member is never
 * null.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Strukturierter Vorschlag für Eigene Felder im Benutzer-Layout.
/// </summary>
public sealed record EigeneFelderVorschlagAuftrag
{
    public string VorschlagId { get; init; } = "";
    public string Modul { get; init; } = "";
    public IReadOnlyList<EigenesFeldNeu> Neu { get; init; } = [];
    public IReadOnlyList<EigenesFeldAenderung> Aenderungen { get; init; } = [];
    public IReadOnlyList<EigenesFeldLoeschen> Loeschen { get; init; } = [];
    public IReadOnlyList<string> Reihenfolge { get; init; } = [];
    public string Anlass { get; init; } = "";
}

public sealed record EigenesFeldNeu
{
    public string Name { get; init; } = "";
    /// <summary>
    /// A new field that sets nothing else becomes a Freitext field shown in the list with width
    /// 120.
    /// </summary>
    public string Typ { get; init; } = "Freitext";
    public bool InListe { get; init; } = true;
    public double Breite { get; init; } = 120;
    public string Schriftfarbe { get; init; } = "";
    public string Hintergrund { get; init; } = "";
    public string Warum { get; init; } = "";
    public IReadOnlyList<string> Beispiele { get; init; } = [];
}

public sealed record EigenesFeldAenderung
{
    public string Schluessel { get; init; } = "";
    public string Name { get; init; } = "";
    public string Typ { get; init; } = "";
    /// <summary>
    /// Nullable here, unlike in EigenesFeldNeu, so a change can leave InListe and Breite unset
    /// instead of carrying true or 120.
    /// </summary>
    public bool? InListe { get; init; }
    public double? Breite { get; init; }
    public string Schriftfarbe { get; init; } = "";
    public string Hintergrund { get; init; } = "";
    public string Warum { get; init; } = "";
}

public sealed record EigenesFeldLoeschen
{
    /// <summary>
    /// Like EigenesFeldAenderung, this is addressed by Schluessel rather than by Name.
    /// </summary>
    public string Schluessel { get; init; } = "";
    public string Warum { get; init; } = "";
}

public sealed record EigeneFelderEintragErgebnis
{
    public string Art { get; init; } = "";
    public string Schluessel { get; init; } = "";
    public string Name { get; init; } = "";
    public string Ergebnis { get; init; } = "";
    public string Hinweis { get; init; } = "";
    public IReadOnlyList<string> Warnungen { get; init; } = [];
}
