/*
 * Reads and saves the one DATEV profile of the company in the current session. Both methods
 * validate the session first. UpsertAsync stamps company id, user id and UTC time onto the passed
 * profile, then calls GetByFirmaAsync to decide between insert and update.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using SupaClient = Supabase.Client;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SupabaseRepository
{
    public sealed class SupabaseDatevProfilRepository : IDatevProfilRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseDatevProfilRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Without a company in the session, 0 is used, so queries filter on company 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        /// <summary>
        /// Without a session user, Guid.Empty is written as the editor.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<DatevProfil> GetByFirmaAsync()
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            var zeilen = await _db.Client.From<DatevProfil>()
                .Where(x => x.FirmaId == firmaId)
                .Get();
            // Null when the company has no profile; if several rows match, the first one returned
            // is used.
            return zeilen.Models.FirstOrDefault();
        }

        public async Task<DatevProfil> UpsertAsync(DatevProfil profil)
        {
            if (profil == null) throw new ArgumentNullException(nameof(profil));
            await _db.EnsureSessionValidAsync();

            int firmaId = FirmaId;
            // The passed profile object itself is changed, so the caller sees these stamps.
            profil.FirmaId = firmaId;
            profil.GeaendertVon = UserId.ToString();
            profil.GeaendertAmUtc = DateTime.UtcNow;

            var vorhanden = await GetByFirmaAsync();
            if (vorhanden == null)
            {
                var angelegt = await _db.Client.From<DatevProfil>().Insert(profil);
                // Falls back to the passed object when the insert returns no rows.
                return angelegt.Models.FirstOrDefault() ?? profil;
            }

            // The update filters on the company, not the id, so every row of that company receives
            // the values.
            profil.Id = vorhanden.Id;
            var aktualisiert = await _db.Client.From<DatevProfil>()
                .Where(x => x.FirmaId == firmaId)
                .Update(profil);
            return aktualisiert.Models.FirstOrDefault() ?? profil;
        }
    }
}
