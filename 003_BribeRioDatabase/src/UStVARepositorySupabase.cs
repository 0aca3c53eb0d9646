/*
 * Reads and writes UStVA records for the currently selected firm through the Supabase Postgrest
 * client held by DatabaseSupabase. Each method first awaits EnsureSessionValidAsync, then filters
 * or stamps rows by the firm id and converts between UStVASupabaseModel and UStVAModel. Firm and
 * user ids are read from the shared DatabaseSupabase state on every call. Updates use
 * SpeicherVersion as an optimistic lock.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Supa = Supabase.Postgrest;

namespace BribeRio.Database
{
    public class UStVARepositorySupabase : IUStVARepository
    {
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// Falls back to 0 when no firm model is set; only GetUStVAFuerJahrAsync rejects that
        /// value.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private System.Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? System.Guid.Empty;

        public UStVARepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new System.ArgumentNullException(nameof(db));
        }

        public async Task<ObservableCollection<UStVAModel>> GetUStVAListAsync()
        {
            await _db.EnsureSessionValidAsync();

            var resp = await _db.Client.From<UStVASupabaseModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Jahr, Supa.Constants.Ordering.Descending)
                .Order(x => x.Periode, Supa.Constants.Ordering.Descending)
                .Get();

            return new ObservableCollection<UStVAModel>(resp.Models.Select(m => m.ToModel()).ToList());
        }

        public async Task<ObservableCollection<UStVAModel>> GetUStVAFuerJahrAsync(int jahr)
        {
            // Captured once so every page in the loop queries the same firm.
            var firma = FirmaId;
            if (firma <= 0) throw new System.InvalidOperationException("Bitte zuerst eine Firma auswählen.");

            await _db.EnsureSessionValidAsync();

            var result = new ObservableCollection<UStVAModel>();
            const int range = 500;
            int start = 0;

            // Fetches pages of 500 rows with inclusive Range bounds (0–499, 500–999, ...).
            // Ordering by Periode and then Id keeps the pages stable. A short page ends the loop,
            // so 1200 rows arrive as pages of 500, 500 and 200. Exactly 500 rows costs one extra
            // empty request.
            while (true)
            {
                var d = await _db.Client.From<UStVASupabaseModel>()
                    .Where(x => x.FirmaId == firma)
                    .Where(x => x.Jahr == jahr)
                    .Order(x => x.Periode, Supa.Constants.Ordering.Ascending)
                    .Order(x => x.Id, Supa.Constants.Ordering.Ascending)
                    .Range(start, start + range - 1)
                    .Get();

                foreach (var h in d.Models)
                    result.Add(h.ToModel());

                if (d.Models.Count < range)
                    break;

                start += range;
            }

            return result;
        }

        public async Task<UStVAModel> AddUStVAAsync(UStVAModel m)
        {
            await _db.EnsureSessionValidAsync();

            var entity = UStVASupabaseModel.FromModel(m);
            // These values override whatever the model carried, so a new record always starts at
            // version 0 under the current firm and user.
            entity.FirmaId = FirmaId;
            entity.UserId = UserId;
            entity.SpeicherVersion = 0;

            var resp = await _db.Client.From<UStVASupabaseModel>().Insert(entity);
            // First throws if the insert returns no rows. The caller's model is filled in place
            // with the server values and returned.
            var dto = resp.Models.First();
            m.Id = dto.Id;
            m.FirmaId = dto.FirmaId;
            m.UserId = dto.UserId;
            m.SpeicherVersion = dto.SpeicherVersion;
            return m;
        }

        /// <summary>
        /// Optimistische Sperre: nur aktualisieren, wenn SpeicherVersion noch der im Modell
        /// stehenden entspricht UND der Satz noch Entwurf ist (keine Änderung an einer
        /// bereits festgeschriebenen Meldung). Wurde nicht genau ein Satz aktualisiert,
        /// wurde der Satz zwischenzeitlich geändert -> Konflikt statt stiller Überschreibung.
        /// </summary>
        public async Task UpdateUStVAAsync(UStVAModel m)
        {
            await _db.EnsureSessionValidAsync();

            int erwarteteVersion = m.SpeicherVersion;
            var entity = UStVASupabaseModel.FromModel(m);
            entity.FirmaId = FirmaId;
            // With an expected version of 3, the row is written as 4, but only where it is still
            // 3. Checked arithmetic makes int.MaxValue throw OverflowException instead of
            // wrapping.
            entity.SpeicherVersion = checked(erwarteteVersion + 1);

            var resp = await _db.Client.From<UStVASupabaseModel>()
                .Where(x => x.Id == entity.Id)
                .Where(x => x.FirmaId == FirmaId)
                .Where(x => x.SpeicherVersion == erwarteteVersion)
                .Where(x => x.Status == "Entwurf")
                .Update(entity);

            // Zero rows means the version has moved on, the row is no longer Entwurf, or it
            // belongs to another firm.
            if (resp.Models.Count != 1)
                throw new DBConcurrencyException(
                    "Dieser UStVA-Arbeitsstand wurde inzwischen geändert. Bitte neu öffnen und die Änderungen vergleichen.");

            // Storing the new version lets the next save from this model pass the version check.
            m.SpeicherVersion = resp.Models[0].SpeicherVersion;
        }

        public async Task DeleteUStVAAsync(int id)
        {
            await _db.EnsureSessionValidAsync();

            // The firm filter limits deletion to the current firm's record with this id.
            await _db.Client.From<UStVASupabaseModel>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
