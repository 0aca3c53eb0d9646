/*
 * Stores PayPal invoice data (invoice id, QR code, amount, currency) per invoice number and PayPal
 * account in paypal_invoice_links through the Supabase client. Every read and delete filters on
 * the current company. UpsertLinkAsync stamps company and user, fills in defaults, then updates
 * the newest matching row or inserts a new one.
 */
using System;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Hält <c>paypal_invoice_links</c>.
    /// </summary>
    public class PaypalInvoiceLinksRepositorySupabase : IPaypalInvoiceLinksRepository
    {
        private readonly DatabaseSupabase _db;

        public PaypalInvoiceLinksRepositorySupabase(DatabaseSupabase db) =>
            _db = db ?? throw new ArgumentNullException(nameof(db));

        /// <summary>
        /// Without a loaded company the id is 0, so queries then filter on company 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<PaypalInvoiceLinkModel> GetLinkAsync(string rechnungNr, int paypalKontoId)
        {
            // A blank invoice number returns null without querying.
            if (string.IsNullOrWhiteSpace(rechnungNr)) return null;
            // Kein .Single(): bei mehreren Zeilen wird die mit der höchsten Id genommen.
            var resp = await _db.Client.From<PaypalInvoiceLinkModel>()
                .Where(x => x.RechnungNr == rechnungNr)
                .Where(x => x.PaypalKontoId == paypalKontoId)
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            return resp.Models.Count > 0 ? resp.Models[0] : null;
        }

        public async Task<PaypalInvoiceLinkModel> UpsertLinkAsync(PaypalInvoiceLinkModel model)
        {
            model.FirmaId = FirmaId;
            model.UserId = UserId;
            // A missing creation time is set to the current UTC time, and a missing currency
            // becomes EUR.
            if (model.ErstelltAm == default) model.ErstelltAm = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(model.Waehrung)) model.Waehrung = "EUR";
            if (string.IsNullOrWhiteSpace(model.RechnungNr)) model.RechnungNr = string.Empty;

            // A blank RechnungNr was set to empty above, so GetLinkAsync returns null and such a
            // model is always inserted.
            var existing = await GetLinkAsync(model.RechnungNr, model.PaypalKontoId);
            if (existing != null)
            {
                // Only these fields are copied, so the existing row keeps its Id, invoice number,
                // account, company and user.
                existing.PaypalInvoiceId = model.PaypalInvoiceId;
                existing.QrCodeBase64 = model.QrCodeBase64;
                existing.Betrag = model.Betrag;
                existing.Waehrung = model.Waehrung;
                existing.ErstelltAm = model.ErstelltAm;
                var upRes = await _db.Client.From<PaypalInvoiceLinkModel>().Update(existing);
                return upRes.Models[0];
            }
            var insRes = await _db.Client.From<PaypalInvoiceLinkModel>().Insert(model);
            return insRes.Models[0];
        }

        public async Task DeleteLinkAsync(string rechnungNr, int paypalKontoId)
        {
            if (string.IsNullOrWhiteSpace(rechnungNr)) return;
            await _db.Client.From<PaypalInvoiceLinkModel>()
                .Where(x => x.RechnungNr == rechnungNr)
                .Where(x => x.PaypalKontoId == paypalKontoId)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Unlike DeleteLinkAsync, this removes the links of the invoice for every PayPal account
        /// of the company.
        /// </summary>
        public async Task DeleteAllForRechnungAsync(string rechnungNr)
        {
            if (string.IsNullOrWhiteSpace(rechnungNr)) return;
            await _db.Client.From<PaypalInvoiceLinkModel>()
                .Where(x => x.RechnungNr == rechnungNr)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
