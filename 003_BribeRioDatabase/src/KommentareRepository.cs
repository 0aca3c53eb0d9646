using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>Generisch wiederverwendbare Kommentar-Liste für alle Module</summary>
    /// <remarks>CRUD-Methode für die Kommentar-Liste</remarks>
    public class KommentareRepository : IKommentareRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public KommentareRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>Liest alle Kommentare der Datenbank fuer die aktuelle Firma in einer Sammlung<br/>
        /// <br/>
        /// Returns:<br/>
        ///      Observable Collection et of KommentarModel that holds all existing Kommentar<br/>
        /// </summary>
        public async Task<ObservableCollection<KommentarModel>> GetKommentareAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Get();

            return new ObservableCollection<KommentarModel>(result.Models);
        }

        /// <summary>Adds a Kommentar to the database for the current company<br/>
        /// <br/>
        /// Parameters:<br/>
        ///      kommentar:&lt;br/&gt;      Kommentar      instance      that      holds      Kommentar&lt;br/&gt;      </para>
        /// <para> Bemerken: The method adds the kommentar for the current user and company</para>
        /// </summary>
        public async Task<KommentarModel> AddKommentarAsync(KommentarModel kommentar)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Author and company always come from the session and override whatever the caller
            // set. Guid.Parse throws FormatException if the session user id is not a GUID.
            kommentar.UserID = Guid.Parse(databaseSupabase.Session.User.Id);
            kommentar.FirmaID = databaseSupabase.FirmenModel.Id;

            var result = await databaseSupabase.Client
                .From<KommentarModel>()
                .Insert(kommentar);

            return result.Model;
        }

        /// <summary>Updates a Kommentar in the database<br/>
        /// <br/>
        /// Parameters:<br/>
        ///      kommentar:&lt;br/&gt;      Kommentar      instance      that      holds      Kommentar&lt;br/&gt;      </para>
        /// <para> Bemerken: The method updates the kommentar for the current user and company</para>
        /// </summary>
        public async Task<KommentarModel> UpdateKommentarAsync(KommentarModel kommentar)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // As in AddKommentarAsync, the stored author becomes the current session user, even
            // when another user wrote the comment.
            kommentar.UserID = Guid.Parse(databaseSupabase.Session.User.Id);
            kommentar.FirmaID = databaseSupabase.FirmenModel.Id;

            var result = await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.ID == kommentar.ID)
                .Update(kommentar);

            return result.Model;
        }

        /// <summary>Deletes a Kommentar from the database<br/>
        /// <br/>
        /// Parameters:<br/>
        ///      kommentar:&lt;br/&gt;      Kommentar      instance      that      holds      Kommentar&lt;br/&gt;      </para>
        /// <para> Bemerken: The method deletes the kommentar from the database</para>
        /// </summary>
        public async Task DeleteKommentarAsync(KommentarModel kommentar)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.ID == kommentar.ID)
                .Delete();
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareByIdAsync(int dokumentId, string modul)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.ObjektID == dokumentId && x.Modul == modul)
                .Get();

            return new ObservableCollection<KommentarModel>(result.Models);
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareByObjektAsync(int objektId, string modul)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.ObjektID == objektId && x.Modul == modul)
                .Get();

            return new ObservableCollection<KommentarModel>(result.Models);
        }

        /// <summary>
        /// Counts comments per object id for one module of the current company. Objects without
        /// comments get no key, so a lookup must treat a missing key as zero.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, int>> ZaehleJeObjektAsync(string modul, System.Threading.CancellationToken ct = default)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firma = databaseSupabase.FirmenModel?.Id ?? 0;
            // Without a current company the result is null, not an empty map, and callers must
            // check for it.
            if (firma <= 0) return null;
            var zahlen = new Dictionary<int, int>();
            int start = 0;
            const int seite = 1000;
            // Reads pages of 1000 rows until one comes back short. Offsets stop at 200000, so at
            // most 200 requests are made. With 2500 matching rows the ranges are 0–999, 1000–1999
            // and 2000–2999; the last returns 500 rows and ends the loop.
            while (start < 200000)
            {
                // Only id and objektid are selected. A null module is sent as an empty string, so
                // it then matches only rows whose modul is empty. The fixed order by id makes
                // consecutive ranges slices of one sequence. The range end is inclusive, hence
                // start + seite - 1.
                var e = (await databaseSupabase.Client
                    .From<KommentarModel>()
                    .Select("id,objektid")
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma)
                    .Filter("modul", Supabase.Postgrest.Constants.Operator.Equals, modul ?? "")
                    .Order("id", Supabase.Postgrest.Constants.Ordering.Ascending)
                    .Range(start, start + seite - 1)
                    .Get(ct)).Models;
                foreach (var z in e) zahlen[z.ObjektID] = zahlen.TryGetValue(z.ObjektID, out var n) ? n + 1 : 1;
                // A page of exactly 1000 rows cannot tell whether more follow, so one more request
                // is made, which may return nothing.
                if (e.Count < seite) break;
                start += seite;
            }
            return zahlen;
        }
   



        /// <summary>Liest einen Kommentar per ID<br/>
        /// <br/>
        /// Returns:<br/>
        ///      KommentarModel or null if not found<br/>
        /// </summary>
        public async Task<KommentarModel> GetByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client
                .From<KommentarModel>()
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
                .Get();

            return result.Model;
        }
        public async Task DeleteKommentarAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<KommentarModel>()
                .Where(x => x.ID == id)
                .Delete();
        }
    }
}
