/*
 * Lists, fetches, adds, updates and deletes DokumentBausteinModel rows through the Supabase client
 * held by DatabaseSupabase. Every query runs inside databaseSupabase.WithAutoRetryAsync, passed as
 * a lambda so the whole query can run again, and each method returns that wrapper's task directly
 * instead of awaiting it.
 */
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    public class TextBausteineRepositry : ITextBausteineRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public TextBausteineRepositry(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public Task<ObservableCollection<DokumentBausteinModel>> GetTextBausteineAsync()
        {
            return databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Only the current company's text blocks are listed.
                var response = await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
                return new ObservableCollection<DokumentBausteinModel>(response.Models);
            });
        }

        public Task<DokumentBausteinModel> AddTextBausteinAsync(DokumentBausteinModel text)
        {
            return databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The user and company Ids are set inside the lambda, so a repeated attempt reads
                // the session again before inserting.
                text.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
                text.FirmaID = databaseSupabase.FirmenModel.Id;
                var model = (await databaseSupabase.Client.From<DokumentBausteinModel>().Insert(text)).Model;
                return model;
            });
        }

        public Task<DokumentBausteinModel> UpdateTextBausteinAsync(DokumentBausteinModel item)
        {
            return databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Matches on ID alone and sends the item as given; unlike the add path, its user
                // and company fields are not set here.
                var model = await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.ID == item.ID).Update(item);
                return model.Model;
            });
        }

        public Task DeleteTextBausteinAsync(DokumentBausteinModel selectedModel)
        {
            return databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Deletes by the model's ID; the overload below does the same for a bare id.
                await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.ID == selectedModel.ID).Delete();
            });
        }

        public Task<DokumentBausteinModel> GetByIdAsync(int id)
        {
            return databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Model is the first matching row, or null when no row has this id; no company
                // filter applies.
                var response = await databaseSupabase.Client.From<DokumentBausteinModel>().Filter("id", Operator.Equals, id).Get();
                var model = response.Model;
                return model;
            });
        }

        public Task DeleteTextBausteinAsync(int id)
        {
            return databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.ID == id).Delete();
            });
        }
    }
}
