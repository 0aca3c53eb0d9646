/*
 * Manages license rows through the shared DatabaseSupabase connection, and every method first
 * awaits EnsureSessionValidAsync before touching Client or Session. Most methods scope their query
 * to the signed-in user by parsing the session's user id as a Guid. The full list and the company
 * lookup do not filter by user. New licenses are stamped with purchase and creation times and,
 * when no expiry is given, a default one.
 */
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class LizenzRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public LizenzRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<Lizenz>> GetLizenzenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<Lizenz>().Get();
            return new ObservableCollection<Lizenz>(response.Models);
        }

        // Get the current valid license for a user (if any)
        //Only one valid license per user at a time
        public async Task<Lizenz> GetAktiveLizenzAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Guid.Parse throws a FormatException if the session's user id is not a valid Guid.
            var userGuid = Guid.Parse(databaseSupabase.Session.User.Id);

            // The chained Where calls combine as AND: the user's own, active, and expiring no
            // earlier than the current UTC time.
            var response = await databaseSupabase.Client
                .From<Lizenz>()
                .Where(x => x.UserId == userGuid)
                .Where(x => x.Aktiv)
                .Where(x => x.GültigBis >= DateTime.UtcNow)
                .Single();
            return response;
        }

        // Get a license by the user ID
        public async Task<Lizenz?> GetLizenzByIdAsync(Guid id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Lizenz>()
                .Where(x => x.UserId == id)
                .Get();
            // Only one row of the result comes back through Model, even if the user holds several
            // licenses.
            return response.Model;
        }

        // Get a license by the company ID
        public async Task<Lizenz?> GetLizenzByIdAsync(int firmaid)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Lizenz>()
                .Where(x => x.FirmaId == firmaid)
                .Get();
            // With several licenses for the company, the first returned row is used.
            if (response.Models.Count > 0)
            {
                return response.Models.FirstOrDefault();
            }
            return null;
        }

        public async Task<Lizenz> AddLizenzAsync(Lizenz lizenz, Guid userId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Set the user ID for the license
            lizenz.UserId = userId;
            // Both timestamps are set to the current UTC time, overwriting whatever the caller put
            // there.
            lizenz.GekauftAm = DateTime.UtcNow;
            lizenz.ErstelltAm = DateTime.UtcNow;
            // Without an expiry date, the license is valid for 14 days
            if (lizenz.GültigBis == DateTime.MinValue)
            {
                lizenz.GültigBis = DateTime.UtcNow.AddDays(14);
            }

            var response = await databaseSupabase.Client
                .From<Lizenz>()
                .Insert(lizenz);
            return response.Model;
        }

        public async Task<Lizenz> UpdateLizenzAsync(Lizenz lizenz)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var userGuid = Guid.Parse(databaseSupabase.Session.User.Id);
            // Adding the user condition limits the update to a row with this Id that belongs to
            // the signed-in user.
            var response = await databaseSupabase.Client
                .From<Lizenz>()
                .Where(x => x.Id == lizenz.Id && x.UserId == userGuid)
                .Update(lizenz);
            return response.Model;
        }

        public async Task<bool> DeleteLizenzAsync(Guid id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var userGuid = Guid.Parse(databaseSupabase.Session.User.Id);
            // The delete is scoped by the signed-in user's id, and true is returned once the call
            // completes without throwing.
            await databaseSupabase.Client
                .From<Lizenz>()
                .Where(x => x.UserId == userGuid)
                .Delete();
            return true;
        }

        public async Task<int> GetLizenzCountAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var userGuid = Guid.Parse(databaseSupabase.Session.User.Id);
            // Count with CountType.Exact asks the server for the exact number of the user's
            // license rows instead of fetching them.
            var response = await databaseSupabase.Client
                .From<Lizenz>()
                .Where(x => x.UserId == userGuid)
                .Select("*")
                .Count(Supabase.Postgrest.Constants.CountType.Exact);
            return response;
        }
    }
}
