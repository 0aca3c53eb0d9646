/*
 * Stores e-mail drafts for the current company, going through the shared DatabaseSupabase instance
 * and checking the session before each request. Saving stamps the user and company onto the draft,
 * normalises it, deletes any earlier draft with the same key and then inserts, so this path leaves
 * at most one row per key. Loading returns the newest draft for an exact customer, document and
 * document-type combination. Listing returns all of the company's drafts newest first, and
 * deleting by key is limited to the company.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest.Constants;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class EmailDraftRepository : IEmailDraftRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailDraftRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<EmailDraftModel> SaveDraftAsync(EmailDraftModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // User and company come from the live session and replace whatever the caller set on
            // the model. Guid.Parse throws if the session user id is not a GUID.
            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            model.FirmaID = databaseSupabase.FirmenModel.Id;
            model.NormalizeForPersistence();

            // Altes überschreiben: derselbe Draft-Schlüssel darf nur einmal existieren.
            if (!string.IsNullOrWhiteSpace(model.DraftKey))
            {
                // Deleting runs before the insert so the new row takes the old one's place. A
                // blank key skips the delete, so keyless drafts pile up as separate rows.
                await DeleteByKeyAsync(model.DraftKey);
            }

            var response = await databaseSupabase.Client
                .From<EmailDraftModel>()
                .Insert(model);

            // Null tells the caller that the insert returned no row.
            return response.Models.Count == 0 ? null : response.Model;
        }

        public async Task<EmailDraftModel> LoadLatestDraftAsync(int? kundeId, int? dokumentId, string dokumentArt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var query = databaseSupabase.Client
                .From<EmailDraftModel>()
                .Filter("firma_id", Operator.Equals, firmaId);

            // A missing id is matched with IS NULL rather than left out. A draft saved without a
            // customer is therefore only found when kundeId is null too.
            query = kundeId.HasValue
                ? query.Filter("kunde_id", Operator.Equals, kundeId.Value)
                : query.Filter("kunde_id", Operator.Is, "null");

            query = dokumentId.HasValue
                ? query.Filter("dokument_id", Operator.Equals, dokumentId.Value)
                : query.Filter("dokument_id", Operator.Is, "null");

            query = dokumentArt != null
                ? query.Filter("dokumentArt", Operator.Equals, dokumentArt)
                : query.Filter("dokumentArt", Operator.Is, "null");

            // Sorting updated_at and then id, both descending, with Limit(1) yields the newest
            // draft. When two timestamps are equal, the higher id wins.
            var response = await query
                .Order("updated_at", Ordering.Descending)
                .Order("id", Ordering.Descending)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task<List<EmailDraftModel>> ListDraftsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailDraftModel>()
                .Where(x => x.FirmaID == firmaId)
                .Get();

            // The sort happens in memory after the fetch: newest UpdatedAt first, with ties broken
            // by the higher ID.
            return response.Models.OrderByDescending(d => d.UpdatedAt).ThenByDescending(d => d.ID).ToList();
        }

        public async Task<bool> DeleteByKeyAsync(string draftKey)
        {
            if (string.IsNullOrWhiteSpace(draftKey))
            {
                // A blank key returns false without a session check or request. Otherwise true
                // comes back whether or not any row matched.
                return false;
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            await databaseSupabase.Client
                .From<EmailDraftModel>()
                .Where(x => x.FirmaID == firmaId && x.DraftKey == draftKey)
                .Delete();

            return true;
        }
    }
}
