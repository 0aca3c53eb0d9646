/*
 * Manages the current company's PayPal accounts in paypal_konten through the Supabase client:
 * listing sorted by name, insert, update and delete. Reads and deletes filter on the company id
 * from DatabaseSupabase. Insert also stamps company and user. Insert and update both run the model
 * through Normalize before writing.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    /// <summary>
    /// Hält <c>paypal_konten</c>.
    /// Liest und schreibt mit <c>FirmaId</c> und <c>UserId</c>.
    /// </summary>
    public class PaypalKontenRepositorySupabase : IPaypalKontenRepository
    {
        private readonly DatabaseSupabase _db;

        public PaypalKontenRepositorySupabase(DatabaseSupabase db) =>
            _db = db ?? throw new ArgumentNullException(nameof(db));

        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<ObservableCollection<PaypalKontoModel>> GetKontenAsync()
        {
            var response = await _db.Client.From<PaypalKontoModel>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Name, Ordering.Ascending)
                .Get();
            // The rows are wrapped in an ObservableCollection for the caller.
            return new ObservableCollection<PaypalKontoModel>(response.Models);
        }

        public async Task<PaypalKontoModel> AddKontoAsync(PaypalKontoModel model)
        {
            // Company and user from the current session overwrite whatever the model carries.
            model.FirmaId = FirmaId;
            model.UserId = UserId;
            Normalize(model);
            var response = await _db.Client.From<PaypalKontoModel>().Insert(model);
            return response.Models[0];
        }

        public async Task<PaypalKontoModel> UpdateKontoAsync(PaypalKontoModel model)
        {
            Normalize(model);
            var response = await _db.Client.From<PaypalKontoModel>().Update(model);
            return response.Models[0];
        }

        /// <summary>
        /// Changes the passed model in place: a blank currency becomes EUR, and a null Name or
        /// InvoicerEmail becomes an empty string.
        /// </summary>
        private static void Normalize(PaypalKontoModel m)
        {
            if (string.IsNullOrWhiteSpace(m.Waehrung)) m.Waehrung = "EUR";
            m.Name ??= string.Empty;
            m.InvoicerEmail ??= string.Empty;
        }

        /// <summary>
        /// With the extra company filter, an id belonging to another company deletes nothing.
        /// </summary>
        public async Task DeleteKontoAsync(int id)
        {
            await _db.Client.From<PaypalKontoModel>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
