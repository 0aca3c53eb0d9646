/*
 * Writes and queries e-mail send log entries for the current company through the shared
 * DatabaseSupabase client, checking the session before each request. Adding a log stamps the user
 * and company from the session. Lookups filter by company plus one of: customer, document, message
 * ids, provider message ids or recipient address. Delivery status is updated by loading the row,
 * setting the status and its time, and saving the full model back. The message-id lookups return
 * plain lists, while the customer, document and recipient lookups wrap their results in
 * ObservableCollection.
 */
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class EmailSendLogRepository : IEmailSendLogRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailSendLogRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<EmailSendLogModel> AddSendLogAsync(EmailSendLogModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Any user or company the caller set is replaced. Guid.Parse throws if the session
            // user id is not a valid GUID.
            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            model.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Insert(model);

            // Null tells the caller that the insert produced no row.
            if (response.Models.Count == 0)
            {
                return null;
            }

            return response.Model;
        }

        public async Task<ObservableCollection<EmailSendLogModel>> GetForKundeAsync(int kundeId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Where(x => x.FirmaId == firmaId && x.KundeId == kundeId)
                .Get();
            // No ordering is requested here or in the document lookup, so rows keep the order the
            // server returns them in.
            return new ObservableCollection<EmailSendLogModel>(response.Models);
        }

        public async Task<ObservableCollection<EmailSendLogModel>> GetForDokumentAsync(int dokumentId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Where(x => x.FirmaId == firmaId && x.DokumentId == dokumentId)
                .Get();
            return new ObservableCollection<EmailSendLogModel>(response.Models);
        }

        public async Task<List<EmailSendLogModel>> GetByMessageIdsAsync(System.Collections.Generic.IReadOnlyCollection<string> messageIds)
        {
            if (messageIds == null || messageIds.Count == 0)
            {
                // Null or empty input returns an empty list before any session check or request.
                return new List<EmailSendLogModel>();
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // The strings are boxed into a List<object> for the In operator, so several ids cost
            // one request with a single message_id IN condition.
            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("message_id", Supabase.Postgrest.Constants.Operator.In,
                    new System.Collections.Generic.List<object>(System.Linq.Enumerable.Select(messageIds, x => (object)x)))
                .Get();

            return response.Models;
        }

        public async Task<List<EmailSendLogModel>> GetByProviderMessageIdsAsync(IReadOnlyCollection<string> providerMessageIds)
        {
            if (providerMessageIds == null || providerMessageIds.Count == 0)
            {
                // Same short-circuit as the message-id lookup: with nothing to match, no request
                // is sent.
                return new List<EmailSendLogModel>();
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("provider_message_id", Supabase.Postgrest.Constants.Operator.In,
                    new System.Collections.Generic.List<object>(System.Linq.Enumerable.Select(providerMessageIds, x => (object)x)))
                .Get();

            return response.Models;
        }

        public async Task UpdateZustellStatusAsync(int id, string zustellStatus, DateTime at)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Get();
            var model = response.Models.Count > 0 ? response.Models[0] : null;
            if (model == null)
            {
                // A log id that does not exist for this company is ignored without an error.
                return;
            }

            model.ZustellStatus = zustellStatus;
            model.ZustellStatusAt = at;

            await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Update(model);
        }

        public async Task<ObservableCollection<EmailSendLogModel>> GetForEmpfaengerAsync(
            IReadOnlyList<string> adressen)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Blank entries are dropped and the rest are trimmed and deduplicated, so the input ["
            // A", "A", ""] becomes the single search value "A". A null list counts as empty.
            var suchwerte = (adressen ?? new List<string>())
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim())
                .Distinct()
                .ToList();

            if (suchwerte.Count == 0)
            {
                return new ObservableCollection<EmailSendLogModel>();
            }

            // emailTo enthält comma-separierte Adressen -> ILIKE-Suche je Adresse,
            // Treffer deduplizieren.
            var byId = new Dictionary<int, EmailSendLogModel>();
            // Each distinct address sends its own request, so three addresses mean three round
            // trips.
            foreach (var wert in suchwerte)
            {
                // Wrapping the value in % lets it match anywhere inside the comma-separated
                // emailTo, and ILike makes the comparison ignore case.
                var response = await databaseSupabase.Client
                    .From<EmailSendLogModel>()
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                    .Filter("emailTo", Supabase.Postgrest.Constants.Operator.ILike, "%" + wert + "%")
                    .Get();

                foreach (var model in response.Models)
                {
                    // Keying by Id means a log whose emailTo holds two of the searched addresses
                    // appears only once, with the later copy replacing the earlier one.
                    byId[model.Id] = model;
                }
            }

            return new ObservableCollection<EmailSendLogModel>(byId.Values);
        }
    }
}
