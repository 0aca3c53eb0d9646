using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Kalender.Ki
{
    /// <summary>Die Gegenstelle der KI: nimmt den Verlauf und die Tools, gibt eine Antwort oder Aufrufe.</summary>
    public interface IKalenderKiChatClient
    {
        /// <summary>
        /// The whole history and the tool list go in on every call; this contract holds no
        /// conversation state between calls.
        /// </summary>
        Task<KalenderKiClientAntwort> CompleteAsync(
            IReadOnlyList<KalenderKiNachricht> verlauf,
            IReadOnlyList<KalenderKiToolDefinition> tools,
            CancellationToken ct);
    }
}
