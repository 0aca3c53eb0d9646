/*
 * Manages the current firm's QR bank data records in Supabase: listing them sorted by name,
 * adding, updating and deleting. Adding stamps the firm and user from the shared database object
 * and returns the row the server sends back.
 */
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class BankdatenQrRepositorySupabase : IBankdatenQrRepository
    {
        private readonly DatabaseSupabase _db;

        public BankdatenQrRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// These fall back to 0 and an empty Guid when no firm or user is present.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<ObservableCollection<BankdatenQrModel>> GetBankdatenAsync()
        {
            var list = await _db.Client.From<BankdatenQrModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Name, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            return new ObservableCollection<BankdatenQrModel>(list.Models);
        }

        public async Task<BankdatenQrModel> AddBankdatenAsync(BankdatenQrModel model)
        {
            model.FirmaId = FirmaId;
            model.UserId = UserId;
            var result = await _db.Client.From<BankdatenQrModel>().Insert(model);
            // Indexing Models[0] throws when the server returns no row.
            return result.Models[0];
        }

        public async Task<BankdatenQrModel> UpdateBankdatenAsync(BankdatenQrModel model)
        {
            // Firm and user are not stamped here; the model is sent exactly as given.
            var result = await _db.Client.From<BankdatenQrModel>().Update(model);
            return result.Models[0];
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
