/*
 * Reads and writes article categories through the Supabase Postgrest client held by
 * DatabaseSupabase. GetAllAsync loads one firm's categories, optionally without inactive ones, and
 * sorts them in memory. UpsertAsync chooses insert or update from the Id. UpsertManyAsync stamps
 * UpdatedAt on every item and then passes the items one at a time to UpsertAsync. UpsertAsync does
 * not call EnsureSessionValidAsync itself, while the other three methods call it before any
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class ArtikelKategorienRepository : IArtikelKategorienRepository
    {
        private readonly DatabaseSupabase _databaseSupabase;

        public ArtikelKategorienRepository(DatabaseSupabase databaseSupabase)
        {
            _databaseSupabase = databaseSupabase;
        }

        public async Task<List<ArtikelKategorie>> GetAllAsync(int firmaId, bool includeInactive = false)
        {
            await _databaseSupabase.EnsureSessionValidAsync();

            var query = _databaseSupabase.Client
                .From<ArtikelKategorie>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId.ToString());

            // With includeInactive false, only rows whose is_active equals true come back; with
            // true, the activity filter is omitted.
            if (!includeInactive)
            {
                query = query.Filter("is_active", Supabase.Postgrest.Constants.Operator.Equals, "true");
            }

            var response = await query.Get();
            // A null ParentId sorts as 0, so categories without a parent come ahead of children
            // with positive parent ids. For example, (ParentId null, SortOrder 2) sorts before
            // (ParentId 5, SortOrder 1).
            return response.Models
                .OrderBy(x => x.ParentId ?? 0)
                .ThenBy(x => x.SortOrder ?? 0)
                .ThenBy(x => x.Name)
                .ToList();
        }

        public async Task<ArtikelKategorie> UpsertAsync(ArtikelKategorie model)
        {
            if (model == null)
                return null;

            // A null, zero or negative Id marks a new row. The Id is cleared to null so the insert
            // does not send it; for example, Id 0 is inserted without an id.
            if (!model.Id.HasValue || model.Id.Value <= 0)
            {
                model.Id = null;
                var inserted = await _databaseSupabase.Client
                    .From<ArtikelKategorie>()
                    .Insert(model);

                // Returns the first row the server sends back, or null if none came back.
                return inserted.Models?.FirstOrDefault();
            }

            // A positive Id updates the row with that id and returns the first returned model, or
            // null.
            var updated = await _databaseSupabase.Client
                .From<ArtikelKategorie>()
                .Where(x => x.Id == model.Id)
                .Update(model);

            return updated.Models?.FirstOrDefault();
        }

        public async Task UpsertManyAsync(IEnumerable<ArtikelKategorie> items)
        {
            await _databaseSupabase.EnsureSessionValidAsync();

            var list = items?.ToList() ?? new List<ArtikelKategorie>();
            if (list.Count == 0)
                return;

            foreach (var item in list)
            {
                // Timestamps are set on all items before any write. The writes then run one after
                // another, so an exception stops the loop and leaves the earlier items already
                // written.
                item.UpdatedAt = DateTime.UtcNow;
            }

            foreach (var item in list)
            {
                await UpsertAsync(item);
            }
        }

        public async Task DeleteAsync(int id)
        {
            await _databaseSupabase.EnsureSessionValidAsync();

            await _databaseSupabase.Client
                .From<ArtikelKategorie>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id.ToString())
                .Delete();
        }
    }
}
