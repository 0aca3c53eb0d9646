using BribeRio.SharedModels;
using System.Collections.Generic;

namespace BribeRio.Database
{
    /// <summary>
    /// Repository fuer Benutzer-Sessions (Liveness + Online-Status).
    /// </summary>
    public interface IUserSessionsRepository
    {
        /// <summary>
        /// INSERT (bei isSessionStart=true) oder UPDATE auf Heartbeat (bei isSessionStart=false).
        /// </summary>
        Task UpsertHeartbeatAsync(UserSession session, bool isSessionStart);

        /// <summary>
        /// Liefert die aktuellen Sessions.
        /// </summary>
        Task<List<UserSession>> GetSessionsAsync();
    }
}
