using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Ein KI-Programm, in dessen Konfiguration der Eintrag gehört.
/// </summary>
public sealed class KiProgramm
{
    /// <summary>
    /// Required members must be set in the initializer; all are init-only, so an instance never
    /// changes after creation.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required KiKonfigForm Form { get; init; }
    /// <summary>Ob der Eintrag eine Typangabe trägt.</summary>
    public bool MitTyp { get; init; }
    public bool FuerEntwickler { get; init; }
    /// <summary>Alle Konfigurationsdateien des Programms.</summary>
    public required System.Func<KiUmgebung, IReadOnlyList<string>> Pfade { get; init; }
    /// <summary>Ob das Programm gefunden wurde.</summary>
    public required System.Func<KiUmgebung, bool> Gefunden { get; init; }
    /// <summary>Muster für die Client-Kennung.</summary>
    public IReadOnlyList<string> ClientMuster { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// The object shows as its display name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;
}
