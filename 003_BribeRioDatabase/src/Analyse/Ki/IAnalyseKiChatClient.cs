namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Die Gegenstelle der Analyse-KI: nimmt den Verlauf und die Tools, gibt eine Antwort oder Aufrufe.
/// Mit Schlüssel wird eine Runde idempotent abgerechnet.
/// </summary>
public interface IAnalyseKiChatClient
{
    Task<AnalyseKiClientAntwort> CompleteAsync(
        IReadOnlyList<AnalyseKiNachricht> verlauf,
        IReadOnlyList<AnalyseKiToolDefinition> tools,
        CancellationToken ct);

    Task<AnalyseKiClientAntwort> CompleteAsync(
        IReadOnlyList<AnalyseKiNachricht> verlauf,
        IReadOnlyList<AnalyseKiToolDefinition> tools,
        string schluessel,
        CancellationToken ct);
}
