/*
 * Pairs a file path with the outcome of an entry attempt and a message, deriving success and
 * change flags from that outcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BribeRio.SharedModels.Mcp;

/// <summary>Ergebnis eines Eintrags für eine Datei.</summary>
public sealed record KiDateiErgebnis(string Pfad, KiAusgang Ausgang, string Meldung)
{
    /// <summary>
    /// Success means the outcome's numeric value is at most that of Ausgetragen, so it depends on
    /// the enum's numeric values.
    /// </summary>
    public bool Erfolg => (int)Ausgang <= (int)KiAusgang.Ausgetragen;
    /// <summary>
    /// Only these two outcomes count as a change to the file.
    /// </summary>
    public bool Geaendert => Ausgang is KiAusgang.Eingetragen or KiAusgang.Ausgetragen;
}
