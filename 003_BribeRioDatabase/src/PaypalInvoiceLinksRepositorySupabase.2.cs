/*
 * Stores and looks up PayPal invoice link rows per invoice number and PayPal account, always
 * filtered by the current company taken from the shared database object. UpsertLinkAsync fills
 * tenant fields and defaults, then calls GetLinkAsync to choose between updating the newest
 * matching row and inserting the model. Both delete methods use the same company filter, so rows
 * of other companies are not touched.
 */
using Supabase.Postgrest.Constants;
using BribeRio.SharedModels;
using System;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Speichert gezielt die PayPal-Invoice je Rechnung auf ihrer Tenant-Zeile.
    /// </summary>
    public class PaypalInvoiceLinksRepositorySupabase : IPaypalInvoiceLinksRepository
    {
        private readonly DatabaseSupabase _db;

        public PaypalInvoiceLinksRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Falls back to 0 when no company model is loaded, so queries then match only rows stored
        /// with company id 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        /// <summary>
        /// Returns null for a blank invoice number without querying; if several rows match, the one
        /// with the highest Id wins.
        /// </summary>
        public async Task<PaypalInvoiceLinkModel> GetLinkAsync(string rechnungNr, int paypalKontoId)
        {
            if (string.IsNullOrWhiteSpace(rechnungNr))
                return null;

            var rs = await _db.Client.From<PaypalInvoiceLinkModel>()
                .Where(x => x.RechnungNr == rechnungNr)
                .Where(x => x.PaypalKontoId == paypalKontoId)
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.Id, Ordering.Descending)
                .Limit(1)
                .Get();

            return rs.Models.Count > 0 ? rs.Models[0] : null;
        }

        public async Task<PaypalInvoiceLinkModel> UpsertLinkAsync(PaypalInvoiceLinkModel model)
        {
            // The tenant fields always come from the session, whatever the caller set on the
            // model.
            model.FirmaId = FirmaId;
            model.UserId = UserId;

            if (model.ErstelltAm == default)
                model.ErstelltAm = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(model.Waehrung))
                model.Waehrung = "EUR";
            if (string.IsNullOrWhiteSpace(model.RechnungNr))
                model.RechnungNr = string.Empty;

            // A blank invoice number was turned into an empty string above, so GetLinkAsync
            // returns null and this case always inserts.
            var existing = await GetLinkAsync(model.RechnungNr, model.PaypalKontoId);
            if (existing != null)
            {
                // Only these payment fields are copied onto the stored row; its Id, company and
                // user stay as loaded.
                existing.PaypalInvoiceId = model.PaypalInvoiceId;
                existing.QrCodeBase64 = model.QrCodeBase64;
                existing.Betrag = model.Betrag;
                existing.Waehrung = model.Waehrung;
                existing.ErstelltAm = model.ErstelltAm;
                var rs = await _db.Client.From<PaypalInvoiceLinkModel>().Update(existing);
                // Returns the first row the server sends back after the write.
                return rs.Models[0];
            }
            else
            {
                var rs = await _db.Client.From<PaypalInvoiceLinkModel>().Insert(model);
                return rs.Models[0];
            }
        }

        public async Task DeleteLinkAsync(string rechnungNr, int paypalKontoId)
        {
            if (string.IsNullOrWhiteSpace(rechnungNr))
                return;

            await _db.Client.From<PaypalInvoiceLinkModel>()
                .Where(x => x.RechnungNr == rechnungNr)
                .Where(x => x.PaypalKontoId == paypalKontoId)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }

        /// <summary>
        /// Unlike DeleteLinkAsync, removes the links of every PayPal account for this invoice
        /// within the company.
        /// </summary>
        public async Task DeleteAllForRechnungAsync(string rechnungNr)
        {
            if (string.IsNullOrWhiteSpace(rechnungNr))
                return;

            await _db.Client.From<PaypalInvoiceLinkModel>()
                .Where(x => x.RechnungNr == rechnungNr)
                .Where(x => x.FirmaId == FirmaId)
                .Delete();
        }
    }
}
