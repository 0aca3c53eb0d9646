/*
 * Records delivery status per recipient for e-mail send logs, limited to the current company
 * through the shared DatabaseSupabase. Rows are inserted with the company id stamped on them and
 * fetched in batches by send-log id. An update first reads the row, changes selected fields and
 * then writes the whole model back.
 */
using BribeRio.SharedModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class EmailEmpfaengerStatusRepository : IEmailEmpfaengerStatusRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailEmpfaengerStatusRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<EmailEmpfaengerStatusModel> InsertAsync(EmailEmpfaengerStatusModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            model.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Insert(model);

            // If the insert returns no row, the caller's own model, now carrying the company id,
            // is handed back instead of null.
            return response.Models.Count > 0 ? response.Model : model;
        }

        public Task<List<EmailEmpfaengerStatusModel>> GetForSendLogAsync(int sendLogId)
        {
            // A single id is wrapped in a one-element array and passed to the batch query.
            return GetForSendLogsAsync(new[] { sendLogId });
        }

        public async Task<List<EmailEmpfaengerStatusModel>> GetForSendLogsAsync(IReadOnlyCollection<int> sendLogIds)
        {
            if (sendLogIds == null || sendLogIds.Count == 0)
            {
                // Null or empty input returns an empty list with no session check and no request.
                return new List<EmailEmpfaengerStatusModel>();
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // The ids are boxed into a List<object> for the In filter, so the input {3, 7} becomes
            // one send_log_id IN (3, 7) condition.
            var ids = sendLogIds.Select(x => (object)x).ToList();

            var response = await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("send_log_id", Supabase.Postgrest.Constants.Operator.In, ids)
                .Get();

            return response.Models;
        }

        public async Task UpdateStatusAsync(int id, string status, string smtpStatusCode, string diagnoseText,
            int? bounceEmailId, System.DateTime letzterEventAt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Get();
            var model = response.Models.Count > 0 ? response.Models[0] : null;
            if (model == null)
            {
                // An id that is not found for this company ends the call quietly, with no update.
                return;
            }

            model.StatusRaw = status;
            model.SmtpStatusCode = smtpStatusCode;
            model.DiagnoseText = diagnoseText;
            // A null bounceEmailId keeps any bounce link already stored. Status, SMTP code,
            // diagnosis text and event time are always overwritten, even with null.
            if (bounceEmailId.HasValue)
            {
                model.BounceEmailId = bounceEmailId;
            }
            model.LetzterEventAt = letzterEventAt;

            await databaseSupabase.Client
                .From<EmailEmpfaengerStatusModel>()
                .Update(model);
        }
    }
}
