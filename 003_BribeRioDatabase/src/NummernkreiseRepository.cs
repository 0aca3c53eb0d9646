/*
 * Loads and saves number ranges (Nummernkreis rows) for the company held in the shared
 * DatabaseSupabase instance. Each method awaits EnsureSessionValidAsync before using the client.
 * Writes overwrite the user and company fields with the current session values. The upsert method
 * matches an existing row by company and document type.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    public class NummernkreiseRepository : INummernkreiseRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public NummernkreiseRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<Nummernkreis>> GetNummernkreiseAsync()
        {
            var ct = CancellationToken.None;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await databaseSupabase.EnsureSessionValidAsync();
            sw.Restart();
            // The list is limited to the current company and to at most 200 rows, so a company
            // with more ranges gets a truncated list.
            var res = await databaseSupabase.Client.From<Nummernkreis>()
                .Select("*")
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Limit(200)
                .Get(ct);
            // If the response carries no models, an empty collection is returned instead of null.
            return new ObservableCollection<Nummernkreis>(res.Models ?? new List<Nummernkreis>());
        }

        public async Task<Nummernkreis> GetNummernkreisByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            return (await databaseSupabase.Client.From<Nummernkreis>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id).Get()).Model;
        }

        public async Task<Nummernkreis> AddNummernkreisAsync(Nummernkreis nummernkreis)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            nummernkreis.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            nummernkreis.FirmaID = databaseSupabase.FirmenModel.Id;
            return (await databaseSupabase.Client.From<Nummernkreis>().Insert(nummernkreis)).Model;
        }

        /// <summary>
        /// Updates or inserts by company plus StrDokumentTyp, not by the caller's ID. This assumes
        /// that pair identifies at most one row.
        /// </summary>
        public async Task<Nummernkreis> UpdateOrInsertNummernkreisAsync(Nummernkreis existingModel)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            existingModel.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            existingModel.FirmaID = databaseSupabase.FirmenModel.Id;

            var model = await databaseSupabase.Client.From<Nummernkreis>()
                .Where(x => x.FirmaID == existingModel.FirmaID && x.StrDokumentTyp == existingModel.StrDokumentTyp).Single();

            if (model != null)
            {
                // The caller's ID is replaced with the stored row's ID, so the update targets the
                // row that was found.
                existingModel.ID = model.ID;
                return (await databaseSupabase.Client.From<Nummernkreis>().Where(x => x.ID == existingModel.ID).Update(existingModel)).Model;
            }
            else
            {
                // When the lookup gives null, there is no range for this document type yet, so the
                // record is inserted.
                return (await databaseSupabase.Client.From<Nummernkreis>().Insert(existingModel)).Model;
            }
        }
    }
}
