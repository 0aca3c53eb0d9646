/*
 * Reads and writes the firm's saved bank details for QR codes in Supabase. Listing and deleting
 * are limited to the current firm's id from the shared DatabaseSupabase, and adding stamps that
 * firm and the current user onto the model before inserting. Add and update return the first row
 * the server sends back, so an empty response throws.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class BankdatenQrRepositorySupabase : IBankdatenQrRepository
    {
        private readonly DatabaseSupabase _db;

        public BankdatenQrRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<System.Collections.ObjectModel.ObservableCollection<BankdatenQrModel>> GetBankdatenAsync()
        {
            var r = await _db.Client.From<BankdatenQrModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Name, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new System.Collections.ObjectModel.ObservableCollection<BankdatenQrModel>(r.Models);
        }

        public async Task<BankdatenQrModel> AddBankdatenAsync(BankdatenQrModel model)
        {
            model.FirmaId = FirmaId;
            model.UserId = UserId;
            var r = await _db.Client.From<BankdatenQrModel>().Insert(model);
            return r.Models[0];
        }

        public async Task<BankdatenQrModel> UpdateBankdatenAsync(BankdatenQrModel model)
        {
            // The model is sent as given, so its own FirmaId and UserId are not restamped.
            var r = await _db.Client.From<BankdatenQrModel>().Update(model);
            return r.Models[0];
        }

        public async Task DeleteBankdatenAsync(int id)
        {
            // Both filters must match, so an id belonging to another firm deletes nothing.
            await _db.Client.From<BankdatenQrModel>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
