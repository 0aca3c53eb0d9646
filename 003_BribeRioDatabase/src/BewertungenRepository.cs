/*
 * Keeps eBay feedback entries per company in Supabase. The company comes from
 * databaseSupabase.FirmenModel.Id and the user from the current Session. UpsertBewertungAsync
 * looks up an entry by feedback ID within that company, then either refreshes its stored detail or
 * inserts a new entry. GetBewertungenAsync returns all of the company's entries.
 */
using System.Collections.ObjectModel;
using eBaySvc;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Web;

namespace BribeRio.Database
{
    public class BewertungenRepository : IBewertungenRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public BewertungenRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<WebEbayFeedbackEntry> AddBewertungWebAsync(WebEbayFeedbackEntry web_item)
        {
            var response = await databaseSupabase.Client.From<WebEbayFeedbackEntry>().Insert(web_item);
            // Returns the row that the insert response carries.
            return response.Model;
        }

        public async Task<ObservableCollection<EbayFeedbackEntry>> GetBewertungenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<EbayFeedbackEntry>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Get();

            // The fetched list is copied into an ObservableCollection so callers can watch items
            // being added or removed.
            return new ObservableCollection<EbayFeedbackEntry>(result.Models);
        }

        public async Task UpsertBewertungAsync(FeedbackDetailType feedback)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Matches on FeedbackId within the current company, so rows of other companies with
            // the same feedback ID are left untouched.
            var existingFeedback = await databaseSupabase.Client.From<EbayFeedbackEntry>()
                .Where(x => x.FeedbackId == feedback.FeedbackID)
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Single();

            if (existingFeedback != null)
            {
                existingFeedback.FeedbackDetail = feedback;
                // No Where clause is given, so the row to change is picked from the primary key of
                // existingFeedback; only FeedbackDetail has been replaced.
                await databaseSupabase.Client.From<EbayFeedbackEntry>().Update(existingFeedback);
            }
            else
            {
                // The new entry records the logged-in user. Guid.Parse must read that user's id
                // string as a GUID, or it throws FormatException.
                var newFeedback = new EbayFeedbackEntry
                {
                    FirmaID = databaseSupabase.FirmenModel.Id,
                    User_Id = Guid.Parse(databaseSupabase.Session.User.Id),
                    FeedbackId = feedback.FeedbackID,
                    FeedbackDetail = feedback
                };

                await databaseSupabase.Client.From<EbayFeedbackEntry>().Insert(newFeedback);
            }
        }
    }
}
