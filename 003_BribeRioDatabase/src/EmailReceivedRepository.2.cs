/*
 * Stores and reads received e-mails for the signed-in company in a Supabase table through the
 * Postgrest client, keying each mail by company, account, folder path and UID. Each public method
 * that sends a request first awaits EnsureSessionValidAsync and only then reads the session user
 * and the company Id from the shared DatabaseSupabase object, so that call has to stay in front of
 * those reads. New mails come in through AddIfNewAsync or UpsertBatchAsync, which both skip UIDs
 * already stored, and the batch path falls back to single-row inserts when a chunk fails. The
 * three-pane mailbox gets folder summaries by RPC and pages of headers through a reduced column
 * list. The setters for seen, color, favorite, group, status and assignee load one row and write
 * it back by Id, while the bulk and AI setters update by filter without loading.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public class EmailReceivedRepository : IEmailReceivedRepository
    {
        /// <summary>
        /// Shared connection object: it supplies the Postgrest client, the auth session whose user
        /// Id is stamped onto new rows, and the company model whose Id filters every query here.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        // Spaltenliste für die Listenansicht (OHNE Body).
        private const string HeaderSelect =
            "id,firma_id,folder_path,folder_role,uid,\"emailFrom\",\"emailFromName\",\"emailTo\"," +
            "betreff,datum,is_seen,has_attachments,\"previewSnippet\",color_key,is_favorite," +
            "group_id,status,assignee_user_id,ai_category";

        public EmailReceivedRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        // ===================================================================
        // Schreiben (Insert / Upsert)
        // ===================================================================

        public async Task<bool> AddIfNewAsync(EmailReceivedModel model)
        {
            // Inserts one mail unless a row with the same company, account, folder, UID validity
            // and UID already exists. It returns false for a duplicate and otherwise whether the
            // insert came back with a row. User and company Ids are taken from the session and
            // overwrite whatever the caller put on the model.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            model.FirmaId = this.databaseSupabase.FirmenModel.Id;
            int firmaId = model.FirmaId;

            // The duplicate key includes UID validity, so after a folder's UID validity changes
            // the same UID number is stored again as a new row. The check and the insert are two
            // separate requests.
            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, model.KontoId)
                .Filter("folder_path", Operator.Equals, model.FolderPath)
                .Filter("uidvalidity", Operator.Equals, model.UidValidity.ToString())
                .Filter("uid", Operator.Equals, model.Uid.ToString())
                .Get();

            if (existing.Models.Count > 0)
                return false;

            var response = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Insert(model);

            // Success is reported only when the insert response holds at least one model.
            return response.Models.Count > 0;
        }

        /// <summary>
        /// Schreibt eine Liste von E-Mails eines Ordners in einem Rutsch.
        /// Bereits vorhandene UIDs werden vorab geladen und übersprungen;
        /// firma_id, konto_id und user_id werden für jede neue Zeile gesetzt.
        /// Fehlerhafte Einzelzeilen werden übersprungen, damit eine defekte
        /// Zeile nicht verhindert, dass der Rest des Ordners gespeichert wird.
        /// </summary>
        public async Task<int> UpsertBatchAsync(int kontoId, IReadOnlyList<EmailReceivedModel> rows)
        {
            // Null or empty input returns 0 before the session check and before any request.
            if (rows == null || rows.Count == 0) return 0;
            await this.databaseSupabase.EnsureSessionValidAsync(false);

            // The user and company Ids are read once here and then set on every new row below.
            var userId = Guid.Parse(databaseSupabase.Session.User.Id);
            int firmaId = this.databaseSupabase.FirmenModel.Id;
            // Folder path and UID validity come from the first row only. The whole batch must
            // therefore come from one folder with one UID validity, or later rows are checked
            // against the wrong set of stored UIDs.
            string folderPath = rows[0].FolderPath;
            long uidValidity = rows[0].UidValidity;

            // Bereits vorhandene UIDs auf dieser Quelle seitenweise ermitteln.
            var existing = new HashSet<long>();
            int vonExist = 0;
            const int existPageSize = 500;
            while (true)
            {
                // Ordering by UID keeps the page boundaries stable between requests. With 1,200
                // stored rows, the ranges 0–499, 500–999 and 1000–1499 return 500, 500 and 200
                // UIDs. The fourth request, 1200–1699, returns nothing and ends the loop.
                var ruecknahme = await this.databaseSupabase.Client
                    .From<EmailReceivedModel>()
                    .Select("uid")
                    .Filter("firma_id", Operator.Equals, firmaId)
                    .Filter("konto_id", Operator.Equals, kontoId)
                    .Filter("folder_path", Operator.Equals, folderPath)
                    .Filter("uidvalidity", Operator.Equals, uidValidity.ToString())
                    .Order("uid", Ordering.Ascending)
                    .Range(vonExist, vonExist + existPageSize - 1)
                    .Get();
                int chunkCount = ruecknahme.Models.Count;
                if (chunkCount == 0) break;
                foreach (var r in ruecknahme.Models)
                    existing.Add(r.Uid);
                // The offset moves by the number of rows actually returned, not by the page size.
                // If the server returns pages smaller than 500, the loop still walks every stored
                // UID.
                vonExist += chunkCount;
            }

            var toInsert = new List<EmailReceivedModel>();
            // Rows whose UID is already stored are dropped. The remaining models are the caller's
            // own objects, and they get the account, company and user Ids set in place.
            foreach (var m in rows)
            {
                if (existing.Contains(m.Uid))
                    continue;
                m.KontoId = kontoId;
                m.FirmaId = firmaId;
                m.User_Id = userId;
                toInsert.Add(m);
            }
            // A result of 0 here means every row of the batch was already present.
            if (toInsert.Count == 0) return 0;

            // In kleineren Chunks einfügen. Wenn ein ganzer Chunk abgelehnt
            // wird, einzelne Zeilen erneut versuchen, damit eine defekte Mail
            // nicht den gesamten Ordner blockiert.
            int inserted = 0;
            // Rows are inserted in chunks of 100. With 250 new rows the loop starts at 0, 100 and
            // 200, and Math.Min gives the last chunk 50 rows.
            const int chunkSize = 100;
            for (int von = 0; von < toInsert.Count; von += chunkSize)
            {
                var chunk = toInsert.GetRange(von, Math.Min(chunkSize, toInsert.Count - von));
                try
                {
                    await this.databaseSupabase.Client
                        .From<EmailReceivedModel>()
                        .Insert(chunk);
                    // A chunk that does not throw counts all of its rows as inserted; the response
                    // is not checked.
                    inserted += chunk.Count;
                }
                catch
                {
                    // When a chunk insert throws, each of its rows is tried again through
                    // AddIfNewAsync. That call runs its own duplicate check, so a row that already
                    // exists is not counted. Only rows that AddIfNewAsync reports as inserted
                    // raise the count.
                    foreach (var zeile in chunk)
                    {
                        try
                        {
                            if (await AddIfNewAsync(zeile))
                                inserted++;
                        }
                        catch
                        {
                            // einzelne defekte Zeile überspringen
                        }
                    }
                }
            }
            // The count covers newly stored rows only; skipped duplicates and rows that failed
            // twice are left out.
            return inserted;
        }

        // ===================================================================
        // Lesen / Filtern
        // ===================================================================

        public async Task<ObservableCollection<EmailReceivedModel>> GetForKundeAsync(int kundeId)
        {
            // Returns every mail of the company whose KundeId matches, with all columns and no
            // paging, in a new ObservableCollection.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var result = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Where(x => x.FirmaId == firmaId && x.KundeId == kundeId)
                .Get();

            return new ObservableCollection<EmailReceivedModel>(result.Models);
        }

        public async Task<ObservableCollection<EmailReceivedModel>> GetForDokumentAsync(int dokumentId)
        {
            // Works like the KundeId lookup above but matches DokumentId, again with all columns
            // and no paging.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var result = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Where(x => x.FirmaId == firmaId && x.DokumentId == dokumentId)
                .Get();

            return new ObservableCollection<EmailReceivedModel>(result.Models);
        }

        public async Task<ObservableCollection<EmailReceivedModel>> GetByIdsAsync(IReadOnlyCollection<int> ids)
        {
            // A null or empty Id set returns an empty collection without any request, so the In
            // filter is never built from an empty list.
            if (ids == null || ids.Count == 0)
                return new ObservableCollection<EmailReceivedModel>();

            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            // The Ids are boxed into an object list for the In filter. Because the company filter
            // still applies, Ids that belong to another company are left out of the result without
            // any error.
            var result = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("id", Operator.In, ids.Select(i => (object)i).ToList())
                .Get();

            return new ObservableCollection<EmailReceivedModel>(result.Models);
        }

        // ===================================================================
        // Übernehmen
        // ===================================================================

        public async Task UpdateLinkAsync(int id, int? kundeId, int? dokumentId)
        {
            // Both links are always written together. Passing null clears a link, so a caller that
            // changes only one link must pass the current value of the other. An unknown Id, or an
            // Id from another company, fails the load below and the method returns without
            // writing.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Where(x => x.FirmaId == firmaId && x.Id == id)
                .Get();

            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;

            row.KundeId = kundeId;
            row.DokumentId = dokumentId;

            // The update filters by Id alone; the company check was done by the load above.
            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        // ===================================================================
        // 3-Pane-Postfach
        // ===================================================================

        public async Task<IReadOnlyList<EmailReceivedFolderInfo>> GetFoldersAsync(int kontoId)
        {
            // Folder summaries come from the database function fn_email_received_folders, called
            // with the company and account Ids. Its raw JSON content is deserialized with
            // Newtonsoft.Json.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var resp = await this.databaseSupabase.Client.Rpc(
                "fn_email_received_folders",
                new Dictionary<string, object>
                {
                    { "p_firma_id",  firmaId },
                    { "p_konto_id",  kontoId },
                });

            string json = resp?.Content;
            // A missing, blank or literal null response gives an empty list, and so does a null
            // result from deserialization. Callers therefore never receive null.
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null")
                return new List<EmailReceivedFolderInfo>();
            var list = JsonConvert.DeserializeObject<List<EmailReceivedFolderInfo>>(json);
            return list ?? new List<EmailReceivedFolderInfo>();
        }

        public async Task<IReadOnlyList<EmailReceivedModel>> GetHeadersAsync(int kontoId, string folderPath, int take, int skip)
        {
            // Loads one page of a folder's headers, newest datum first, using HeaderSelect so the
            // mail body is not transferred.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            // Range is inclusive at both ends. With skip 20 and take 10 the request asks for rows
            // 20 to 29.
            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select(HeaderSelect)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Order("datum", Ordering.Descending)
                .Range(skip, skip + take - 1)
                .Get();

            return resp.Models;
        }

        public async Task<EmailReceivedModel> GetByUidAsync(int kontoId, string folderPath, long uid)
        {
            // Loads the full row, body included, for one UID in a folder, matching on company,
            // account, folder and UID. It returns the first match, or null when there is none.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();

            return resp.Models.Count > 0 ? resp.Models[0] : null;
        }

        public async Task<IReadOnlyList<EmailReceivedModel>> SearchAsync(int kontoId, string folderPath, string query, int take)
        {
            // Matches the pattern case-insensitively against betreff, emailFrom or bodyText,
            // limited to one folder, newest first and capped at take rows. A null query is treated
            // as empty. bodyText is searched even though only the HeaderSelect columns come back.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            // The query is wrapped in % for a substring match, with the characters that PostgREST
            // reserves masked. ILike matches without regard to case.
            var pattern = EmailSuchMuster.PostgrestEnthaelt(query ?? "");
            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select(HeaderSelect)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Or(new System.Collections.Generic.List<IPostgrestQueryFilter>
                {
                    new QueryFilter("betreff", Operator.ILike, pattern),
                    new QueryFilter("emailFrom", Operator.ILike, pattern),
                    new QueryFilter("bodyText", Operator.ILike, pattern),
                })
                .Order("datum", Ordering.Descending)
                .Limit(take)
                .Get();
            return resp.Models;
        }

        public async Task SetSeenAsync(int kontoId, string folderPath, long uid, bool seen)
        {
            // Loads the row for the UID, changes only IsSeen and writes the model back filtered by
            // its Id. If no row matches, the method returns without writing.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();

            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;

            row.IsSeen = seen;

            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task<IReadOnlyList<long>> GetUnseenUidsAsync(int kontoId, string folderPath)
        {
            // Selects only the uid column of the folder's unread rows, without paging, and returns
            // the UIDs as a plain list. The boolean filter value is passed as the string false.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select("uid")
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("is_seen", Operator.Equals, "false")
                .Get();

            return resp.Models.Select(m => m.Uid).ToList();
        }

        public async Task SetAllSeenAsync(int kontoId, string folderPath)
        {
            // Unlike SetSeenAsync, nothing is loaded first. One filtered request marks the
            // folder's unread rows, and a folder with no unread rows is left unchanged.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            // Update mit Filter ohne ID: nur ungelesene Zeilen werden gesetzt.
            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("is_seen", Operator.Equals, "false")
                .Set(x => x.IsSeen, true)
                .Update();
        }

        public async Task RemoveAsync(int kontoId, string folderPath, long uid)
        {
            // Deletes every row matching company, account, folder and UID, whatever its UID
            // validity.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Delete();
        }

        public async Task RemoveFolderAsync(int kontoId, string folderPath)
        {
            // Deletes all stored mails of one folder for this account, across every UID validity.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Delete();
        }

        // ===================================================================
        // Farbe, Favorit, Gruppe, Status, Zuweisung
        // ===================================================================

        public async Task SetColorAsync(int kontoId, string folderPath, long uid, string colorKey)
        {
            // Uses the same load-then-update pattern as SetSeenAsync but changes only ColorKey; an
            // unknown UID is skipped.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;
            row.ColorKey = colorKey;
            await this.databaseSupabase.Client.From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task SetFavoriteAsync(int kontoId, string folderPath, long uid, bool favorite)
        {
            // Uses the same load-then-update pattern, changing only IsFavorite on the loaded
            // model.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;
            row.IsFavorite = favorite;
            await this.databaseSupabase.Client.From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task SetGroupAsync(int kontoId, string folderPath, long uid, int? groupId)
        {
            // Uses the same load-then-update pattern for GroupId; passing null removes the mail
            // from its group.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;
            row.GroupId = groupId;
            await this.databaseSupabase.Client.From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task<IReadOnlyList<EmailReceivedModel>> GetFavoritesAsync(int kontoId, int take, int skip)
        {
            // Favorites are collected across all folders of the account, so there is no folder
            // filter. Paging and ordering work as in GetHeadersAsync.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select(HeaderSelect)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("is_favorite", Operator.Equals, "true")
                .Order("datum", Ordering.Descending)
                .Range(skip, skip + take - 1)
                .Get();

            return resp.Models;
        }

        public async Task SetStatusAsync(int kontoId, string folderPath, long uid, int status)
        {
            // Uses the same load-then-update pattern, replacing the integer Status on the loaded
            // model.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;
            row.Status = status;
            await this.databaseSupabase.Client.From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task SetAssigneeAsync(int kontoId, string folderPath, long uid, Guid? userId)
        {
            // Uses the same load-then-update pattern for AssigneeUserId; passing null removes the
            // assignment.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var existing = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Get();
            var row = existing.Models.Count > 0 ? existing.Models[0] : null;
            if (row == null) return;
            row.AssigneeUserId = userId;
            await this.databaseSupabase.Client.From<EmailReceivedModel>()
                .Where(x => x.Id == row.Id)
                .Update(row);
        }

        public async Task<IReadOnlyList<EmailReceivedModel>> GetByStatusAsync(int kontoId, string folderPath, int status, int take, int skip)
        {
            // Pages the headers of one folder whose status equals the given integer, newest datum
            // first, with an inclusive range like GetHeadersAsync.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select(HeaderSelect)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("status", Operator.Equals, status)
                .Order("datum", Ordering.Descending)
                .Range(skip, skip + take - 1)
                .Get();

            return resp.Models;
        }

        public async Task<IReadOnlyList<EmailReceivedModel>> GetByGroupsAsync(IReadOnlyList<int> groupIds, int take, int skip)
        {
            // A null or empty group list returns an empty list before the session check, so the In
            // filter never receives an empty set.
            if (groupIds == null || groupIds.Count == 0)
                return new List<EmailReceivedModel>();
            // The column list below is HeaderSelect plus konto_id, written out in full. A column
            // added to HeaderSelect must also be added there to show up in group views.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            // Gruppenansichten gelten kontoübergreifend; kontoId ist deshalb
            // hier kein Filter, wird aber mitgeladen.
            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select("id,firma_id,folder_path,folder_role,uid,\"emailFrom\",\"emailFromName\",\"emailTo\"," +
                        "betreff,datum,is_seen,has_attachments,\"previewSnippet\",color_key,is_favorite," +
                        "group_id,status,assignee_user_id,ai_category,konto_id")
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("group_id", Operator.In, groupIds.Select(x => (object)x).ToList())
                .Order("datum", Ordering.Descending)
                .Range(skip, skip + take - 1)
                .Get();
            return resp.Models;
        }

        public async Task BackfillKontoIdAsync(int kontoId)
        {
            // Account Ids of zero or below return at once, so 0 is never written as the target
            // value.
            if (kontoId <= 0) return;
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            // Backfill: alle Zeilen der Firma ohne konto_id (0) bekommen die
            // Ziel-Konto-ID.
            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, 0)
                .Set(x => x.KontoId, kontoId)
                .Update();
        }

        // ===================================================================
        // KI-Analyse
        // ===================================================================

        public async Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid, string category, string dataJson, string lang)
        {
            // Writes category, JSON data, language and the client's current UTC time as analysis
            // timestamp in one filtered update, without loading the row. If the key matches no
            // row, nothing changes.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Set(x => x.AiCategory, category)
                .Set(x => x.AiDataJson, dataJson)
                .Set(x => x.AiLang, lang)
                .Set(x => x.AiAnalyzedAt, DateTime.UtcNow)
                .Update();
        }

        public async Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, string summary)
        {
            // Uses the same filtered update as SetKiAnalyseAsync but sets only the summary text.
            // The analysis timestamp and the other AI columns stay as they were.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("uid", Operator.Equals, uid.ToString())
                .Set(x => x.AiSummaryText, summary)
                .Update();
        }

        public async Task<IReadOnlyList<EmailReceivedModel>> GetByAiCategoryAsync(int kontoId, string folderPath, string category, int take, int skip)
        {
            // Pages the headers of one folder whose ai_category equals the given string exactly,
            // newest datum first, with the same inclusive range as the other header queries.
            await this.databaseSupabase.EnsureSessionValidAsync(false);
            int firmaId = this.databaseSupabase.FirmenModel.Id;

            var resp = await this.databaseSupabase.Client
                .From<EmailReceivedModel>()
                .Select(HeaderSelect)
                .Filter("firma_id", Operator.Equals, firmaId)
                .Filter("konto_id", Operator.Equals, kontoId)
                .Filter("folder_path", Operator.Equals, folderPath)
                .Filter("ai_category", Operator.Equals, category)
                .Order("datum", Ordering.Descending)
                .Range(skip, skip + take - 1)
                .Get();

            return resp.Models;
        }
    }
}
