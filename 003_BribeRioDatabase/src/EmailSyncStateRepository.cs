/*
 * Stores the sync state for each account and folder of the current company. Reads and removes
 * filter on company, account id and folder path. Writes go through the email_sync_commit RPC,
 * which receives the expected revision and returns a new one; its conflict error is turned into
 * EmailSyncConflictException. BackfillKontoIdAsync assigns rows stored with account id 0 to a
 * given account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Supabase.Postgrest;
using BribeRio.SharedModels;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace BribeRio.Database
{
    public class EmailSyncStateRepository : IEmailSyncStateRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailSyncStateRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task RemoveAsync(int kontoId, string folderPath)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            await databaseSupabase.Client.From<EmailSyncStateModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("folder_path", Constants.Operator.Equals, folderPath)
                .Delete();
        }

        public async Task<EmailSyncStateModel> GetAsync(int kontoId, string folderPath)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client.From<EmailSyncStateModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("folder_path", Constants.Operator.Equals, folderPath)
                .Get();

            // Returns the single state row for the folder, or null if it has never been stored.
            return response.Models.Count > 0 ? response.Models[0] : null;
        }

        public async Task<IReadOnlyList<EmailSyncStateModel>> GetAllAsync(int kontoId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client.From<EmailSyncStateModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Get();

            // Returns the state of every folder of one account.
            return response.Models;
        }

        public async Task UpsertAsync(EmailSyncStateModel state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // A negative revision or a non-positive UidValidity is rejected before any network
            // call. It raises the same exception as a server-side conflict, so callers handle one
            // type.
            if (state.Revision < 0 || state.UidValidity <= 0)
            {
                throw new EmailSyncConflictException();
            }

            await databaseSupabase.EnsureSessionValidAsync();
            // User and company always come from the session and override the caller's values.
            state.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            state.FirmaId = databaseSupabase.FirmenModel.Id;
            try
            {
                // The current Revision is sent as the expected revision. The response content is
                // parsed as a long and written back, so the next UpsertAsync on the same object
                // sends the new value.
                var response = await databaseSupabase.Client.Rpc(
                    "email_sync_commit",
                    new Dictionary<string, object>
                    {
                        ["p_firma_id"] = state.FirmaId,
                        ["p_konto_id"] = state.KontoId,
                        ["p_folder_path"] = state.FolderPath ?? "",
                        ["p_expected_revision"] = state.Revision,
                        ["p_uidvalidity"] = state.UidValidity,
                        ["p_last_uid"] = state.LastUid,
                        ["p_last_synced_at"] = state.LastSyncedAt.ToUniversalTime(),
                        ["p_synced_count"] = state.SyncedCount,
                        ["p_through_uid"] = state.SnapshotThroughUid,
                        ["p_seen"] = state.SeenSnapshot == null
                            ? null
                            : JArray.FromObject(state.SeenSnapshot.Select(entry => new { uid = entry.Key, seen = entry.Value })),
                    });
                state.Revision = JsonConvert.DeserializeObject<long>(response.Content);
            }
            catch (Exception ex) when (ex.Message.Contains(
                "Mailbox sync revision conflict",
                StringComparison.Ordinal))
            {
                throw new EmailSyncConflictException();
            }
        }

        // Ordnet verwaiste Konto-UID-Zaehler dem frischen Konto „id" zu.
        public async Task BackfillKontoIdAsync(int kontoId)
        {
            // A non-positive account id is ignored, so the 0 rows are never reassigned to 0 or a
            // negative id.
            if (kontoId <= 0) return;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Every row of the company with konto_id 0 is moved to the given account in one
            // update, whatever its folder.
            await databaseSupabase.Client.From<EmailSyncStateModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, 0)
                .Set(x => x.KontoId, kontoId)
                .Update();
        }
    }
}
