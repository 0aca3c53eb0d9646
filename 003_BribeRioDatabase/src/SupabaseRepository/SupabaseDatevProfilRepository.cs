/*
 * Reads and writes the one DATEV profile row of the company currently selected in the shared
 * DatabaseSupabase instance. GetByFirmaAsync filters by that company id and returns the first row,
 * or null. UpsertAsync stamps the company, user and UTC time onto the passed profile, then calls
 * GetByFirmaAsync to choose between insert and update.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// Cloud-Anbindung für das DATEV-Firmenprofil.
    /// </summary>
    public sealed class SupabaseDatevProfilRepository : IDatevProfilRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseDatevProfilRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// With no company selected this yields 0, so queries then filter on firma_id 0 instead of
        /// failing.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<DatevProfil?> GetByFirmaAsync()
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            var response = await _db.Client.From<DatevProfil>()
                .Where(x => x.FirmaId == firmaId)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task<DatevProfil> UpsertAsync(DatevProfil profil)
        {
            if (profil is null) throw new ArgumentNullException(nameof(profil));

            await _db.EnsureSessionValidAsync();
            // Read once, so the stamped FirmaId and the update filter use the same id across the
            // awaits below.
            var firmaId = FirmaId;
            // The caller's object is changed in place, so it keeps these stamps even if the write
            // later fails.
            profil.FirmaId = firmaId;
            profil.GeaendertVon = UserId.ToString();
            profil.GeaendertAmUtc = DateTime.UtcNow;

            var bestehend = await GetByFirmaAsync();
            if (bestehend is null)
            {
                var insert = await _db.Client.From<DatevProfil>().Insert(profil);
                return insert.Models.FirstOrDefault() ?? profil;
            }

            // Copies the stored row's key onto the profile so the update body carries the existing
            // Id.
            profil.Id = bestehend.Id;
            // The update is filtered by company only, not by Id.
            var update = await _db.Client.From<DatevProfil>()
                .Where(x => x.FirmaId == firmaId)
                .Update(profil);
            return update.Models.FirstOrDefault() ?? profil;
        }
    }
}
