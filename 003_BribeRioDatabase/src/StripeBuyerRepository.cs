/*
 * Stores and looks up records of Stripe purchases through DatabaseSupabase, validating the session
 * before each query. AddStripeBuyerAsync stamps the buyer with the given user id before inserting
 * and hands back the raw insert response. WasPaidAlreadyAddedAsync reports whether a checkout
 * session id is already recorded, which lets a caller check before inserting the same payment
 * again. The per-user lookup returns an empty collection when no usable user is passed.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest.Responses;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class StripeBuyerRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public StripeBuyerRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<StripeBuyer>> GetStripeBuyersAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<StripeBuyer>().Get();
            return new ObservableCollection<StripeBuyer>(response.Models);
        }

        public async Task<ModeledResponse<StripeBuyer>> AddStripeBuyerAsync(StripeBuyer buyer, Guid userId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Set the user ID for the buyer
            buyer.UserId = userId;

            // Insert the buyer record into the database
            var response = await databaseSupabase.Client.From<StripeBuyer>().Insert(buyer);
            // The whole ModeledResponse is returned, so callers read the inserted rows from it
            // themselves.
            return response;
        }

        public async Task<bool> WasPaidAlreadyAddedAsync(string sessionId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The filter names the raw column "session_id" instead of using a lambda. One matching
            // row or several both give true.
            var response = await databaseSupabase.Client.From<StripeBuyer>()
                .Filter("session_id", Supabase.Postgrest.Constants.Operator.Equals, sessionId)
                .Get();

            var buyer = response.Models;
            if (!buyer.Any())
            {
               return false;
            }
            else
            {
                return true;
            }
           
        }

        public async Task<ObservableCollection<StripeBuyer>> GetStripeBuyersAsyncByUserID(Supabase.Gotrue.User currentUser)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The session check runs before this guard, so a null user or empty id still refreshes
            // the session but returns an empty collection without querying.
            if (currentUser == null || string.IsNullOrEmpty(currentUser.Id))
            {
                return new ObservableCollection<StripeBuyer>();
            }

            // Guid.Parse throws if a non-empty user id is not a valid Guid.
            var userGuid = Guid.Parse(currentUser.Id);
            var response = await databaseSupabase.Client.From<StripeBuyer>()
                .Where(x => x.UserId == userGuid)
                .Get();

            return new ObservableCollection<StripeBuyer>(response.Models);
        }
    }
}
