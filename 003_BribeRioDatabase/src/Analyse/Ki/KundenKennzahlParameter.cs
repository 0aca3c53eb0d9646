/*
 * Describes one optional metric parameter: its name, its description, the default used when the
 * parameter is omitted, and the values a given setting must match.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>Optionaler Kennzahl-Parameter mit erlaubtem Wertebereich (Validierung in C#).</summary>
public sealed class KundenKennzahlParameter
{
    public string Name { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public string Standardwert { get; init; } = "";
    public IReadOnlyList<string> ErlaubteWerte { get; init; } = Array.Empty<string>();
}
