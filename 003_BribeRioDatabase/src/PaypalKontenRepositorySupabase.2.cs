/*
 * Lists, adds, updates and deletes the PayPal account rows of the current company taken from the
 * shared database object. Adding sets company and user from the session, and both adding and
 * updating pass the model through Normalize before it is sent.
 */
using Supabase.Postgrest.Constants;
using BribeRio.SharedModels;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Verwaltet die PayPal-Konten der aktuellen Firma.
    /// </summary>
    public class PaypalKontenRepositorySupabase : IPaypalKontenRepository
    {
        private readonly DatabaseSupabase _db;

        public PaypalKontenRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// 0 when no company model is loaded, so reads and deletes then only see rows with company
        /// id 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<ObservableCollection<PaypalKontoModel>> GetKontenAsync()
        {
            var rs = await _db.Client.From<PaypalKontoModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();

            // The rows arrive sorted by name and are copied into a new ObservableCollection.
            return new ObservableCollection<PaypalKontoModel>(rs.Models);
        }

        public async Task<PaypalKontoModel> AddKontoAsync(PaypalKontoModel model)
        {
            model.FirmaId = FirmaId;
            model.UserId = UserId;
            Normalize(model);

            var rs = await _db.Client.From<PaypalKontoModel>().Insert(model);
            return rs.Models[0];
        }

        public async Task<PaypalKontoModel> UpdateKontoAsync(PaypalKontoModel model)
        {
            Normalize(model);

            var rs = await _db.Client.From<PaypalKontoModel>().Update(model);
            return rs.Models[0];
        }

        /// <summary>
        /// Defaults a blank currency to "EUR" and turns a null name or invoicer email into an empty
        /// string; other fields stay as they are.
        /// </summary>
        private static void Normalize(PaypalKontoModel m)
        {
            if (string.IsNullOrWhiteSpace(m.Waehrung))
                m.Waehrung = "EUR";
            m.Name ??= string.Empty;
            m.InvoicerEmail ??= string.Empty;
        }

        public async Task DeleteKontoAsync(int id)
        {
            // Because of the company filter, an id belonging to another company deletes nothing.
            await _db.Client.From<PaypalKontoModel>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
