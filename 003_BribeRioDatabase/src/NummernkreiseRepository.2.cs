/*
 * Loads, looks up and saves Nummernkreis rows through the Supabase client held by
 * DatabaseSupabase, each method first awaiting EnsureSessionValidAsync. The list read is limited
 * to the current company, and saves stamp both the company Id and the signed-in user's Id.
 * UpdateOrInsertNummernkreisAsync treats company plus document type as the key of a numbering
 * range: it finds the stored row for that pair and updates it, or inserts a new one.
 */
using BribeRio.SharedModels;
using Supabase;
using Supabase.Realtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Supabase.Postgrest.Constants;
using Client = Supabase.Client;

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
            CancellationToken ct = CancellationToken.None;


            var sw = Stopwatch.StartNew();

            await databaseSupabase.EnsureSessionValidAsync();
            sw.Restart();

            // No ordering is set, so when the company has more than 200 rows, the server decides
            // which 200 come back.
            var resp = await databaseSupabase.Client.From<Nummernkreis>()
                .Select("*")
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Limit(200) // hält die Antwort klein
                .Get(ct);
                // A null Models list yields an empty collection instead of a null reference.
                return new ObservableCollection<Nummernkreis>(resp.Models ?? new List<Nummernkreis>());
        }
        public async Task<Nummernkreis> GetNummernkreisByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Filters only by the id column, not by company; Model is the first returned row, or
            // null when none matched.
            var response = await databaseSupabase.Client.From<Nummernkreis>().Filter("id", Operator.Equals, id).Get();
            var model = response.Model;
            return model;
        }
        public async Task<Nummernkreis?> AddNummernkreisAsync(Nummernkreis nummernkreis)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            nummernkreis.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            nummernkreis.FirmaID = databaseSupabase.FirmenModel.Id;
            var model = (await databaseSupabase.Client.From<Nummernkreis>().Insert(nummernkreis)).Model;
            return model ?? null;
        }
        public async Task<Nummernkreis?> UpdateOrInsertNummernkreisAsync(Nummernkreis existingModel)
        {

            await databaseSupabase.EnsureSessionValidAsync();
            existingModel.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            existingModel.FirmaID = databaseSupabase.FirmenModel.Id;
            // Asks for the single row with this company and document type, and the result decides
            // between update and insert.
            var getExistingModel = await databaseSupabase.Client.From<Nummernkreis>().Where(x => x.FirmaID == existingModel.FirmaID && x.StrDokumentTyp == existingModel.StrDokumentTyp).Single();
            if (getExistingModel != null)
            {
                // Copies the stored key into the incoming model so the update targets that row and
                // the caller's values replace its columns.
                existingModel.ID = getExistingModel.ID;
                var model = (await databaseSupabase.Client.From<Nummernkreis>().Where(x => x.ID == existingModel.ID).Update(existingModel)).Model;
                return model ?? null;
            }
            else
            {
                // With no stored row for this company and document type, the model is inserted as
                // a new row carrying the user and company set above.
                return (await databaseSupabase.Client.From<Nummernkreis>().Insert(existingModel)).Model;
            }
        }
    }
}
