/*
 * Reads and inserts DebugModel rows through the Supabase client exposed by a shared
 * DatabaseSupabase object, limiting reads to the company held in its FirmenModel. Each method
 * awaits EnsureSessionValidAsync before touching the client, so the session and FirmenModel must
 * already be set up.
 */
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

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

            var response = new ObservableCollection<DebugModel>();
            var result = new ObservableCollection<DebugModel>((await databaseSupabase.Client.From<DebugModel>().Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id).Get()).Models);

            return result;
        }
        public async Task<DebugModel?> AddDebugAsync(DebugModel debug)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Stamps the row with the signed-in user and the current company before the insert;
            // Guid.Parse throws if the user Id is not a GUID string.
            debug.UserId = Guid.Parse(databaseSupabase.Session.User.Id);
            debug.FirmaId = databaseSupabase.FirmenModel.Id;
            var result = (await databaseSupabase.Client.From<DebugModel>().Insert(debug)).Model;
            return result;
        }
    }
}
