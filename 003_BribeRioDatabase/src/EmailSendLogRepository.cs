/*
 * Reads and writes email send logs and per-recipient delivery status rows, each query and insert
 * scoped to the session's company. Inserts overwrite the company id from the session, and for send
 * logs the user id too, so callers cannot choose them. Status updates are read-modify-write: the
 * row is fetched by id within the company, changed in memory and written back whole. A missing row
 * is skipped without error. Batch lookups by id lists return an empty list at once for null or
 * empty input, with no session check and no query.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class EmailSendLogRepository : IEmailSendLogRepository
    {
        private readonly DatabaseSupabase databaseSupabase;
        public EmailSendLogRepository(DatabaseSupabase databaseSupabase) { this.databaseSupabase = databaseSupabase; }

        public async Task<EmailSendLogModel?> AddSendLogAsync(EmailSendLogModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // User and company are written onto the caller's own model before the insert, so the
            // passed object changes too. Guid.Parse throws if the session user id is not a GUID.
            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            model.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Insert(model);

            // Returns null when the insert yields no rows, not the input model, unlike
            // EmailEmpfaengerStatusRepository.InsertAsync.
            return response.Models.Count > 0 ? response.Model : null;
        }

        /// <summary>
        /// Returns all logs of the company for this customer in the order the server delivers them;
        /// no sorting is applied.
        /// </summary>
        public async Task<ObservableCollection<EmailSendLogModel>> GetForKundeAsync(int kundeId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Where(x => x.FirmaId == firmaId && x.KundeId == kundeId)
                .Get();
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

        public async Task<List<EmailSendLogModel>> GetByMessageIdsAsync(IReadOnlyCollection<string> messageIds)
        {
            // One query with an IN filter on message_id, restricted to the session's company; ids
            // of other companies return nothing.
            if (messageIds == null || messageIds.Count == 0) return new List<EmailSendLogModel>();
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("message_id", Supabase.Postgrest.Constants.Operator.In, messageIds.Select(x => (object)x).ToList())
                .Get();
            return response.Models;
        }

        public async Task<List<EmailSendLogModel>> GetByProviderMessageIdsAsync(IReadOnlyCollection<string> providerMessageIds)
        {
            // Same shape as GetByMessageIdsAsync, but matched against provider_message_id instead.
            if (providerMessageIds == null || providerMessageIds.Count == 0) return new List<EmailSendLogModel>();
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("provider_message_id", Supabase.Postgrest.Constants.Operator.In, providerMessageIds.Select(x => (object)x).ToList())
                .Get();
            return response.Models;
        }

        public async Task UpdateZustellStatusAsync(int id, string zustellStatus, DateTime at)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var existing = await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Get();
            // The company filter in the query means an id from another company is not found. A
            // miss, like any unknown id, returns silently without an update.
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;
            row.ZustellStatus = zustellStatus;
            row.ZustellStatusAt = at;
            // Update sends the whole fetched row with only ZustellStatus and ZustellStatusAt
            // changed.
            await databaseSupabase.Client
                .From<EmailSendLogModel>()
                .Update(row);
        }

        /// <summary>Liest alle Versandprotokolle der aktuellen Firma, bei denen eine der angegebenen
        /// Empfaenger-Adressen im TO-Feld enthalten ist. Liefert eine duplikatfreie
        /// Sammlung nach Id; ein Versandprotokoll mit mehreren passenden Empfaengern taucht nur einmal auf.</summary>
        public async Task<ObservableCollection<EmailSendLogModel>> GetForEmpfaengerAsync(IReadOnlyList<string> adressen)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var gesuchte = (adressen ?? new List<string>())
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim())
                .Distinct()
                .ToList();
            // With nothing left to search for, the method returns before any query.
            if (gesuchte.Count == 0) return new ObservableCollection<EmailSendLogModel>();

            var byId = new Dictionary<int, EmailSendLogModel>();
            // One request per distinct address. The LIKE pattern %adresse% is a substring match on
            // emailTo, so a row whose TO field lists several addresses is found by any of them.
            foreach (var adresse in gesuchte)
            {
                var response = await databaseSupabase.Client
                    .From<EmailSendLogModel>()
                    .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                    .Filter("emailTo", Supabase.Postgrest.Constants.Operator.Like, "%" + adresse + "%")
                    .Get();
                // Keyed by Id, so a log matched by two addresses is kept once; a later response
                // replaces the earlier copy of the same row.
                foreach (var log in response.Models) byId[log.Id] = log;
            }
            return new ObservableCollection<EmailSendLogModel>(byId.Values);
        }
    }

    /// <summary>
    /// Per-recipient status rows, linked to a send log through send_log_id and scoped to the
    /// session's company like the send logs.
    /// </summary>
    public class EmailEmpfaengerStatusRepository : IEmailEmpfaengerStatusRepository
    {
        private readonly DatabaseSupabase databaseSupabase;
        public EmailEmpfaengerStatusRepository(DatabaseSupabase databaseSupabase) { this.databaseSupabase = databaseSupabase; }

        public async Task<EmailEmpfaengerStatusModel?> InsertAsync(EmailEmpfaengerStatusModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            model.FirmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Insert(model);
            // Falls back to the input model, with FirmaId already set, when the insert returns no
            // rows, so callers always get an object back.
            return response.Models.Count > 0 ? response.Model : model;
        }

        /// <summary>
        /// The single-id form wraps the id in a one-element array and reuses the batch query, so it
        /// never takes the empty-input shortcut.
        /// </summary>
        public Task<List<EmailEmpfaengerStatusModel>> GetForSendLogAsync(int sendLogId) => GetForSendLogsAsync(new[] { sendLogId });

        public async Task<List<EmailEmpfaengerStatusModel>> GetForSendLogsAsync(IReadOnlyCollection<int> sendLogIds)
        {
            if (sendLogIds == null || sendLogIds.Count == 0) return new List<EmailEmpfaengerStatusModel>();
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("send_log_id", Supabase.Postgrest.Constants.Operator.In, sendLogIds.Select(x => (object)x).ToList())
                .Get();
            return response.Models;
        }

        public async Task UpdateStatusAsync(int id, string status, string smtpStatusCode, string diagnoseText, int? bounceEmailId, DateTime letzterEventAt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var existing = await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Get();
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            // A row not found within the company ends the method without writing anything.
            if (row == null) return;
            row.StatusRaw = status;
            row.SmtpStatusCode = smtpStatusCode;
            row.DiagnoseText = diagnoseText;
            // bounceEmailId only overwrites when it has a value, so a later event without a bounce
            // keeps the stored link. Status, SMTP code, diagnosis text and timestamp are always
            // replaced, even with empty values.
            if (bounceEmailId.HasValue) row.BounceEmailId = bounceEmailId;
            row.LetzterEventAt = letzterEventAt;
            await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Update(row);
        }
    }
}
