// Modul Kalender-KI: Chat-Client-Abstraktion.

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Kalender.Ki;

/// <summary>
/// Takes the whole history on every call, so the caller owns and extends the conversation.
/// </summary>
public interface IKalenderKiChatClient
{
    /// <summary>
    /// Fragt das Modell mit Verlauf + verfügbaren Tools. Gibt Tool-Aufrufe bzw. eine Textantwort zurück.
    /// </summary>
    Task<KalenderKiClientAntwort> CompleteAsync(
        IReadOnlyList<KalenderKiNachricht> verlauf,
        IReadOnlyList<KalenderKiToolDefinition> tools,
        CancellationToken ct);
}
