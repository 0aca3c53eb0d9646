/*
 * Reads and writes the current company's bank connections through the Supabase Postgrest client
 * held by the shared DatabaseSupabase. The company id is read from that object on every call, so
 * the current company must be set before these methods run. Adding a row stamps it with the
 * company and user ids. Setting a standard first clears every flagged row and then flags the
 * chosen one.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest.Interfaces;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public class FirmaBankverbindungRepositorySupabase : IFirmaBankverbindungRepository
    {
        private readonly DatabaseSupabase _db;

        public FirmaBankverbindungRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Read on every access. With no company loaded it yields 0, so queries then filter for
        /// company 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<ObservableCollection<FirmaBankverbindung>> GetAllAsync()
        {
            // Ordering by SortNr and then Id keeps the order stable when sort numbers tie.
            var list = await _db.Client
                .From<FirmaBankverbindung>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.SortNr, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<FirmaBankverbindung>(list.Models);
        }

        public async Task<FirmaBankverbindung> AddAsync(FirmaBankverbindung model)
        {
            // Any ids set by the caller are overwritten.
            model.FirmaId = FirmaId;
            model.UserId = UserId;

            var res = await _db.Client.From<FirmaBankverbindung>().Insert(model);
            // Takes the first returned row, so this throws if the insert returns none.
            return res.Models[0];
        }

        public async Task<FirmaBankverbindung> UpdateAsync(FirmaBankverbindung model)
        {
            var res = await _db.Client.From<FirmaBankverbindung>().Update(model);
            return res.Models[0];
        }

        public async Task DeleteAsync(int id)
        {
            await _db.Client
                .From<FirmaBankverbindung>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task SetStandardAsync(int id)
        {
            // Erst alle Standard entfernen
            var all = await _db.Client
                .From<FirmaBankverbindung>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();

            foreach (var b in all.Models)
            {
                if (b.IstStandard)
                {
                    b.IstStandard = false;
                    // Each cleared row is saved with its own request.
                    await _db.Client.From<FirmaBankverbindung>().Update(b);
                }
            }

            // Dann das neue als Standard
            var ziel = all.Models.FirstOrDefault(x => x.Id == id);
            if (ziel != null)
            {
                ziel.IstStandard = true;
                await _db.Client.From<FirmaBankverbindung>().Update(ziel);
            }
        }
    }
}
