/*
 * Holds one conversation message: a role, text, images as media type plus raw bytes, and tool
 * calls or the id of a tool call.
 */
namespace BribeRio.Database.Analyse.Ki;

public sealed record AnalyseKiBild(string Medientyp, byte[] Daten);

public sealed class AnalyseKiNachricht
{
    public AnalyseKiRolle Rolle { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Bilder and ToolAufrufe have no initializer, so they stay null unless set.
    /// </summary>
    public IReadOnlyList<AnalyseKiBild> Bilder { get; init; }
    public IReadOnlyList<AnalyseKiToolAufruf> ToolAufrufe { get; init; }
    public string? ToolAufrufId { get; init; }
}
