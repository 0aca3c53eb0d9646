/*
 * Display model for a cited source: it is clickable only when LinkZiel has non-whitespace content,
 * and the tooltip text follows that flag.
 */
namespace BribeRio.Database.Analyse.Ki;

public sealed class AnalyseKiQuelle
{
    public string Art { get; init; } = "";
    public string Titel { get; init; } = "";
    public string Untertitel { get; init; } = "";
    public string LinkZiel { get; init; } = "";
    public string Icon { get; init; } = "FileDocumentOutline";

    public bool IstKlickbar => !string.IsNullOrWhiteSpace(LinkZiel);
    public bool HatUntertitel => !string.IsNullOrWhiteSpace(Untertitel);
    public string ToolTipText => IstKlickbar
        ? "Quelle in BribeRio öffnen"
        : "Quelle aus der Analyse (kein direktes Ziel verknüpft)";
}
