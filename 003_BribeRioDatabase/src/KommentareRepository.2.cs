/*
 * Reads and writes comments attached to objects of various modules, using the shared
 * DatabaseSupabase client with a session check before each request. New and updated comments are
 * stamped with the current user and company. The plain listing is limited to the current company.
 * The lookups by object and module, the lookup by id and both deletes filter on the given keys
 * alone. Two lookup methods run the same object-and-module query.
 */
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class KommentareRepository : IKommentareRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public KommentareRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }


        public async  Task<ObservableCollection<KommentarModel>> GetKommentareAsync()
        {
      

            await databaseSupabase.EnsureSessionValidAsync();
            var kommentare = new ObservableCollection<KommentarModel>();

                // The company id is read from FirmenModel when the query is built, after the
                // session check has run.
                var response = await databaseSupabase.Client.From<KommentarModel>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
                kommentare = new ObservableCollection<KommentarModel>(response.Models);
            return kommentare;
        }

        public async Task<KommentarModel> AddKommentarAsync(KommentarModel kommentar)
        {
            await databaseSupabase.EnsureSessionValidAsync();
                // User and company are taken from the session, overwriting any values the caller
                // set.
                kommentar.UserID = Guid.Parse(databaseSupabase.Session.User.Id);
                kommentar.FirmaID = databaseSupabase.FirmenModel.Id;
                var response = await databaseSupabase.Client.From<KommentarModel>().Insert(kommentar);
                return response.Model;
   
        }

        public async Task<KommentarModel> UpdateKommentarAsync(KommentarModel kommentar)
        {

            await databaseSupabase.EnsureSessionValidAsync();

            // Updating also sets UserID to the current session user, so the stored author becomes
            // whoever saved last.
            kommentar.UserID = Guid.Parse(databaseSupabase.Session.User.Id);
            kommentar.FirmaID = databaseSupabase.FirmenModel.Id;
            // The row to update is matched by ID alone.
            var response = await databaseSupabase.Client.From<KommentarModel>().Where(x => x.ID == kommentar.ID).Update(kommentar);
            return response.Model;



        }

        public async Task DeleteKommentarAsync(KommentarModel kommentar)
        {          
            await databaseSupabase.EnsureSessionValidAsync();
            // Only the ID of the passed comment is used; the rest of the object plays no part.
            await databaseSupabase.Client.From<KommentarModel>().Where(x => x.ID == kommentar.ID).Delete();          
        }

        /// <summary>
        /// dokumentId is matched against ObjektID together with the module, the same query that
        /// GetKommentareByObjektAsync runs.
        /// </summary>
        public async Task<ObservableCollection<KommentarModel>> GetKommentareByIdAsync(int dokumentId, string modul)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client.From<KommentarModel>()
                .Where(x => x.ObjektID == dokumentId && x.Modul == modul)
                .Get();
            return new ObservableCollection<KommentarModel>(response.Models);
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareByObjektAsync(int objektId, string modul)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.ObjektID == objektId && x.Modul == modul)
                .Get();
            return new ObservableCollection<KommentarModel>(response.Models);
        }

        public async Task<KommentarModel> GetByIdAsync(int id)
        {
          
                await databaseSupabase.EnsureSessionValidAsync();
                // Filters on the id column, and response.Model supplies the single comment taken
                // from the result.
                var response = await databaseSupabase.Client.From<KommentarModel>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id).Get();
                return response.Model;
        }



        /// <summary>
        /// This overload deletes by id directly, for callers that have no loaded model.
        /// </summary>
        public async Task DeleteKommentarAsync(int id)
        {

                await databaseSupabase.EnsureSessionValidAsync();
                await databaseSupabase.Client.From<KommentarModel>().Where(x => x.ID == id).Delete();

          
        }
    }
}
