/*
 * Reads and stores debug records belonging to the company held in the shared DatabaseSupabase
 * instance. Each call first awaits EnsureSessionValidAsync before touching the client. Inserts
 * stamp the signed-in user and company onto the record.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public class DebugRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public DebugRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<DebugModel>> GetDebugAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            ObservableCollection<DebugModel> observableCollection = new ObservableCollection<DebugModel>();
            // The filter runs on the server, so only rows whose FirmaId matches the current
            // FirmenModel.Id are returned.
            var model = (await databaseSupabase.Client.From<DebugModel>().Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id).Get()).Models;
            observableCollection = new ObservableCollection<DebugModel>(model);
            return observableCollection;
        }

        public async Task<DebugModel> AddDebugAsync(DebugModel debug)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Any user or company the caller set is overwritten. Guid.Parse throws if the session
            // user id is not a GUID.
            debug.UserId = Guid.Parse(databaseSupabase.Session.User.Id);
            debug.FirmaId = databaseSupabase.FirmenModel.Id;
            return (await databaseSupabase.Client.From<DebugModel>().Insert(debug)).Model;
        }
    }
}
