/*
 * Reads and writes log entries through the shared DatabaseSupabase. Each query is passed as a
 * delegate to WithAutoRetryAsync instead of calling EnsureSessionValidAsync first. Adding a log
 * stamps the user and company from the session. One listing returns all of the company's logs; the
 * other filters by module and object id.
 */
using BribeRio.SharedModels;
using Supabase.Gotrue;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class LoggerRepository : ILoggerRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public LoggerRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<LoggerModel>> GetLogsAsync()
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Session and company are read inside the delegate, so each run of it sees the
                // values current at that moment.
                var response = await databaseSupabase.Client.From<LoggerModel>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
                return new ObservableCollection<LoggerModel>(response.Models);
            });
        }

        public async Task<LoggerModel> AddLogAsync(LoggerModel log)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The log is changed in place before the insert. Guid.Parse throws if the session
                // user id is not a GUID.
                log.UserID = Guid.Parse(databaseSupabase.Session.User.Id);
                log.FirmaID = databaseSupabase.FirmenModel.Id;
                var response = await databaseSupabase.Client.From<LoggerModel>().Insert(log);
                return response.Model;
            });
        }

        public async Task<ObservableCollection<LoggerModel>> GetLogsAsync(string modul, int produktID)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // produktID is compared with ObjektID, together with the module name.
                var response = await databaseSupabase.Client.From<LoggerModel>().Where(x => x.Modul == modul && x.ObjektID == produktID).Get();
                return new ObservableCollection<LoggerModel>(response.Models);
            });


        }



    }
}
