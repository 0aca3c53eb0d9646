/*
 * Stores and reads per-company email drafts in Supabase. Saves and deletes both go through
 * MutateDraftAsync, which calls the email_draft_mutate database function with an expected revision
 * and turns the returned status into a result or an exception, so a "conflict" status reaches the
 * caller as EmailDraftConflictException. Reads query the table directly and return only rows of
 * the session's company whose is_deleted is false. Each public method that reaches the database
 * first awaits EnsureSessionValidAsync, before it touches FirmenModel or the client.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>Server-versioned mutable draft snapshot. Every local cache is subordinate to this row.</summary>
    public class EmailDraftRepository : IEmailDraftRepository
    {
        private readonly DatabaseSupabase databaseSupabase;
        public EmailDraftRepository(DatabaseSupabase databaseSupabase) { this.databaseSupabase = databaseSupabase; }


        /// <summary>Persists only caller-supplied fields via &lt;c&gt;email_draft_mutate&lt;/c&gt;.</summary>
        public async Task<EmailDraftModel> SaveDraftAsync(EmailDraftModel model)
        {
            // Input is checked before the session check, so a null model or a blank DraftKey fails
            // without any network call.
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(model.DraftKey)) throw new ArgumentException("DraftKey is required.", nameof(model));

            await databaseSupabase.EnsureSessionValidAsync();

            // Client model is untrusted: clone it and pin the tenant from the session. A client-chosen
            // FirmaID is ignored.
            var clone = JsonConvert.DeserializeObject<EmailDraftModel>(JsonConvert.SerializeObject(model))!;
            // The JSON round trip leaves the caller's model untouched; every later change, and the
            // object returned, belong to the clone.
            clone.FirmaID = databaseSupabase.FirmenModel.Id;
            // Runs after FirmaID is pinned, so the payload below is built from the normalized
            // values.
            clone.NormalizeForPersistence();

            // Fields are listed one by one, so model properties not named here are not sent;
            // company id, draft key and revision go as separate RPC parameters, not in the
            // payload.
            var payload = new JObject
            {
                ["kunde_id"] = clone.KundeId,
                ["dokument_id"] = clone.DokumentId,
                ["dokumentArt"] = clone.DokumentArt,
                ["empfaengerTo"] = clone.EmpfaengerTo,
                ["empfaengerCc"] = clone.EmpfaengerCc,
                ["empfaengerBcc"] = clone.EmpfaengerBcc,
                ["betreff"] = clone.Betreff,
                ["message_html"] = clone.MessageHtml,
                ["signatureType"] = clone.SignatureType,
                ["useSignature"] = clone.UseSignature,
                ["attachmentsJson"] = clone.AttachmentsJson,
                ["konto_id"] = clone.KontoId,
                ["compose_mode"] = clone.ComposeMode,
                ["reply_message_id"] = clone.ReplyMessageId,
                ["reply_references"] = clone.ReplyReferences,
                ["reply_original_json"] = clone.ReplyOriginalJson,
            };

            // The clone's Revision is passed as the expected revision, with delete=false. A
            // conflict or an unconfirmed status throws here, so Uebernehmen only runs after a
            // confirmed result.
            var result = await MutateDraftAsync(clone.DraftKey, clone.Revision, payload, false);
            EmailDraftRpcAntwort.Uebernehmen(clone, result);
            return clone;
        }

        /// <summary>
        /// Save and delete share this path. It returns the parsed JSON only for the statuses saved,
        /// deleted or absent, and throws for anything else.
        /// </summary>
        private async Task<JObject> MutateDraftAsync(string key, long? expectedRevision, JObject payload, bool delete)
        {
            var resultRaw = (await databaseSupabase.Client.Rpc("email_draft_mutate", new Dictionary<string, object?>
            {
                ["p_firma_id"] = databaseSupabase.FirmenModel.Id,
                ["p_draft_key"] = key,
                ["p_expected_revision"] = expectedRevision,
                ["p_payload"] = payload,
                ["p_delete"] = delete,
            })).Content;
            // A null Content parses as an empty object. Its missing status reads as null, which
            // ends in the InvalidOperationException below rather than in a parse error.
            var result = JObject.Parse(resultRaw ?? "{}");
            var status = result.Value<string>("status");
            // Conflict is tested first so that it gets its own exception type, which carries the
            // draft key.
            if (status == "conflict") throw new EmailDraftConflictException(key);
            if (status != "saved" && status != "deleted" && status != "absent") throw new InvalidOperationException("Email draft persistence returned no confirmed result.");
            return result;
        }

        public async Task<EmailDraftModel?> LoadLatestDraftAsync(int? kundeId, int? dokumentId, string? dokumentArt)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var firmaId = databaseSupabase.FirmenModel.Id;

            var query = databaseSupabase.Client
                .From<EmailDraftModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("is_deleted", Supabase.Postgrest.Constants.Operator.Equals, "false");

            // A null argument is matched with IS NULL rather than left unfiltered. For example,
            // LoadLatestDraftAsync(5, null, "Rechnung") finds only rows with kunde_id = 5,
            // dokument_id IS NULL and dokumentArt = 'Rechnung'.
            query = kundeId.HasValue
                ? query.Filter("kunde_id", Supabase.Postgrest.Constants.Operator.Equals, kundeId.Value)
                : query.Filter("kunde_id", Supabase.Postgrest.Constants.Operator.Is, "null");

            query = dokumentId.HasValue
                ? query.Filter("dokument_id", Supabase.Postgrest.Constants.Operator.Equals, dokumentId.Value)
                : query.Filter("dokument_id", Supabase.Postgrest.Constants.Operator.Is, "null");

            query = dokumentArt != null
                ? query.Filter("dokumentArt", Supabase.Postgrest.Constants.Operator.Equals, dokumentArt)
                : query.Filter("dokumentArt", Supabase.Postgrest.Constants.Operator.Is, "null");

            // The newest updated_at wins, and descending id breaks ties between equal timestamps.
            // With Limit(1), FirstOrDefault yields that row, or null when nothing matches.
            var response = await query
                .Order("updated_at", Supabase.Postgrest.Constants.Ordering.Descending)
                .Order("id", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }
        /// <summary>Liest alle mutablen Entwuerfe der aktuellen Firma</summary>
        public async Task<List<EmailDraftModel>> ListDraftsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<EmailDraftModel>()
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
                .Filter("is_deleted", Supabase.Postgrest.Constants.Operator.Equals, "false")
                .Get();
            // All non-deleted rows of the company are fetched and then sorted in memory, in the
            // same updated_at-then-ID order that LoadLatestDraftAsync uses.
            return response.Models.OrderByDescending(d => d.UpdatedAt).ThenByDescending(d => d.ID).ToList();
        }

        /// <summary>Loescht einen Entwurf per stabilem Key endgueltig</summary>
        public async Task<bool> DeleteByKeyAsync(string draftKey, long expectedRevision)
        {
            // A blank key returns false without a session check or a server call. A negative
            // revision is rejected as an argument error.
            if (string.IsNullOrWhiteSpace(draftKey)) return false;
            if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
            await databaseSupabase.EnsureSessionValidAsync();
            // Sends an empty payload with delete=true. An "absent" status passes MutateDraftAsync
            // and gives false here; only "deleted" gives true, and a conflict throws.
            var result = await MutateDraftAsync(draftKey, expectedRevision, new JObject(), true);
            return result.Value<string>("status") == "deleted";
        }
    }
}
