/*
 * Records per-device user session heartbeats in a Supabase table and reads back the current
 * company's recent sessions. Both public methods first call EnsureSessionValidAsync on the shared
 * DatabaseSupabase, then query through its Client. A heartbeat looks up the row by company, user
 * and device, and inserts it when absent or updates it otherwise. Reads filter by FirmenModel.Id,
 * normalize timestamps to UTC and drop sessions not seen within 30 days.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class UserSessionsRepositoryImpl : IUserSessionsRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public UserSessionsRepositoryImpl(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Rows are keyed by Firma_Id, User_Id and DeviceId. A new row gets equal StartedAt and
        /// LastSeenAt, while isSessionStart resets StartedAt on an existing row.
        /// </summary>
        public async Task UpsertHeartbeatAsync(UserSession session, bool isSessionStart)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var found = (await databaseSupabase.Client.From<UserSession>()
                .Where(x => x.Firma_Id == session.Firma_Id)
                .Where(x => x.User_Id == session.User_Id)
                .Where(x => x.DeviceId == session.DeviceId)
                .Get()).Models.FirstOrDefault();

            var now = DateTime.UtcNow;

            if (found == null)
            {
                session.StartedAt = now;
                session.LastSeenAt = now;
                try
                {
                    await databaseSupabase.Client.From<UserSession>().Insert(session);
                    return;
                }
                catch (Supabase.Postgrest.Exceptions.PostgrestException)
                {
                    // Race: concurrent heartbeat unique violation -> fallback update existing row
                    found = (await databaseSupabase.Client.From<UserSession>()
                        .Where(x => x.Firma_Id == session.Firma_Id)
                        .Where(x => x.User_Id == session.User_Id)
                        .Where(x => x.DeviceId == session.DeviceId)
                        .Get()).Models.FirstOrDefault();
                    // If the re-query still finds no row, the insert failure is rethrown
                    // unchanged.
                    if (found == null) throw;
                }
            }

            // On update only LastSeenAt, AppVersion, ComputerName and, on start, StartedAt are
            // copied onto the stored row; other fields of the incoming session are not written.
            found.LastSeenAt = now;
            found.AppVersion = session.AppVersion;
            found.ComputerName = session.ComputerName;
            if (isSessionStart)
            {
                found.StartedAt = now;
            }

            await databaseSupabase.Client.From<UserSession>()
                .Where(x => x.Id == found.Id)
                .Update(found);
        }

        public async Task<List<UserSession>> GetSessionsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var models = (await databaseSupabase.Client.From<UserSession>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
                .Get()).Models;

            // Normalisera timestamps till UTC (Kind=Utc) så klienten kan konvertera korrekt.
            foreach (var m in models)
            {
                m.LastSeenAt = NormalizeUtc(m.LastSeenAt);
                m.StartedAt = NormalizeUtc(m.StartedAt);
            }
            // The cutoff is applied in memory after fetching every company row, so a session last
            // seen 31 days ago is left out.
            var cutoff = DateTime.UtcNow.AddDays(-30);
            return models.Where(s => s.LastSeenAt >= cutoff).ToList();
        }

        /// <summary>
        /// Unspecified values are relabelled as UTC without shifting the clock time, while Local
        /// values are converted.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
        }
    }
}
