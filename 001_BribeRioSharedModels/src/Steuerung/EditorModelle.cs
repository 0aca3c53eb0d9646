/*
 * Immutable records for reading the editor's state: a request whose flag, on by default, asks for
 * the steps as well, and a snapshot combining header, positions, selection, totals, status and
 * steps. Nested records default to new instances and lists to empty arrays, so only the members
 * typed nullable can be null.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Auftrag, den Editorzustand zu lesen.
/// </summary>
public sealed record EditorLesenAuftrag
{
    /// <summary>Die Schritte gleich mitlesen.</summary>
    public bool MitSchritten { get; init; } = true;
}

/// <summary>
/// Der volle Arbeitszustand des Editors.
/// </summary>
public sealed record EditorZustand
{
    /// <summary>Ein Vorgang ist geöffnet.</summary>
    public bool Offen { get; init; }

    /// <summary>
    /// Defaults to an empty string, never null, when not set.
    /// </summary>
    public string Stand { get; init; } = "";

    public string Belegart { get; init; } = "";

    public string? Nummer { get; init; }

    public int? BelegId { get; init; }

    public int? QuelleBelegId { get; init; }

    public EditorKunde? Kunde { get; init; }

    public EditorKopf Kopf { get; init; } = new EditorKopf();

    /// <summary>
    /// Array.Empty returns one shared instance, so an unset list costs no allocation.
    /// </summary>
    public IReadOnlyList<EditorPosition> Positionen { get; init; } = System.Array.Empty<EditorPosition>();

    public IReadOnlyList<int> Auswahl { get; init; } = System.Array.Empty<int>();

    public EditorSummen Summen { get; init; } = new EditorSummen();

    public EditorStatus Status { get; init; } = new EditorStatus();

    public IReadOnlyList<EditorKiSchritt> Schritte { get; init; } = System.Array.Empty<EditorKiSchritt>();

    public EditorGespeichert? ZuletztGespeichert { get; init; }

    public string? Hinweis { get; init; }
}
