/*
 * Stores and reads received e-mails in the EmailReceived table, always filtered by the firm id the
 * firm provider returns on each call. Every public method opens its own connection from the
 * factory and disposes it when it ends, so no connection or transaction is shared between calls.
 * Only inserts go through GetCtx, which also needs a user id. Full rows are mapped by
 * SqlModelMapper, while the light inbox lists select a fixed column list that MapHeader reads by
 * position. Most single-mail operations find their row by account, folder path and uid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    // ADO.NET-Repository für die lokale EmailReceived-Tabelle.
    //
    // firma_id (lokal, INT) und user_id (lokal, UNIQUEIDENTIFIER) kommen aus den
    // Lazy-Funktionen firmaIdProvider/userIdProvider. Liefert der User-Provider
    // null oder Guid.Empty, bricht das Einfügen mit einer InvalidOperationException ab.
    public class SqlEmailReceivedRepository : IEmailReceivedRepository
    {
        /// <summary>
        /// Called once per operation to get a fresh connection; each method wraps it in using, so
        /// the factory must hand out a new instance each time rather than a shared one.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated on every call rather than cached, so a change of the current firm applies to
        /// the next query without building a new repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Read only inside GetCtx. The read and update methods never call it, so they work without
        /// a user context, and inserts do not.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Supplies the INSERT plan that AddIfNewAsync runs; the plan's FillParams receives both
        /// the model and the firm/user context.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();
        /// <summary>
        /// Column order here must match the ordinals MapHeader reads (folder_path at 0 through
        /// folder_role at 16). Only GetByGroupsAsync uses this constant; the other header queries
        /// repeat the same list inline, so any change must be made in all of them.
        /// </summary>
        private const string HeaderCols =
            "folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role";

        /// <summary>
        /// The three delegates are stored, not invoked, so a missing user id only shows up later,
        /// when an insert runs.
        /// </summary>
        public SqlEmailReceivedRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            // A null delegate is rejected at once instead of failing with a NullReferenceException
            // on the first query.
            _connectionFactory  = connectionFactory  ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider    = firmaIdProvider    ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider     = userIdProvider     ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Resolves firm and user for an insert in one step; both providers are called each time,
        /// so the context reflects the current state.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId  = _userIdProvider();
            // Guid.Empty is treated like a missing user, so a default Guid cannot be written as
            // the owner of a row.
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        /// <summary>
        /// Inserts the mail only if no row with the same firm, account, folder path, uidvalidity
        /// and uid exists. Returns false for a duplicate and true after an insert, even when no new
        /// id could be read back.
        /// </summary>
        public async Task<bool> AddIfNewAsync(EmailReceivedModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var ctx = GetCtx();
            // Overwrites any firm and user the caller put on the model with the context values, so
            // the stored row always belongs to the current firm and user.
            model.FirmaId = ctx.firma_id;
            model.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Dedup-Check
            using (var check = con.CreateCommand())
            {
                // The dedup key includes uidvalidity. The same uid under a different uidvalidity
                // therefore counts as a new mail and is inserted as a separate row.
                check.CommandText = @"
SELECT TOP 1 Id FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uidvalidity=@uidvalidity AND uid=@uid;";
                check.Parameters.AddWithValue("@firma_id",      ctx.firma_id);
                check.Parameters.AddWithValue("@konto_id",      model.KontoId);
                // A null folder path is compared as an empty string, so null and "" count as the
                // same folder for the duplicate check.
                check.Parameters.AddWithValue("@folder_path",   model.FolderPath ?? "");
                check.Parameters.AddWithValue("@uidvalidity",   model.UidValidity);
                check.Parameters.AddWithValue("@uid",           model.Uid);
                var exists = await check.ExecuteScalarAsync();
                // ExecuteScalarAsync returns null when no row matches. A DBNull result is handled
                // the same way, so only a real Id counts as an existing mail.
                if (exists != null && exists != DBNull.Value) return false;
            }

            // The insert plan is built against the open connection on every call, with no column
            // override passed, and it covers whatever columns the builder derives for
            // EmailReceivedModel.
            var plan = await _builder.BuildInsertAsync<EmailReceivedModel>(con, "EmailReceived", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx);

            // The insert's scalar result is parsed through its string form. A value such as 123
            // sets model.Id to 123; a null or non-integer result leaves model.Id as it was.
            var objId = await cmd.ExecuteScalarAsync();
            if (objId != null && int.TryParse(objId.ToString(), out var newId))
                model.Id = newId;
            return true;
        }

        /// <summary>
        /// Runs AddIfNewAsync once per row and counts only the rows actually inserted. For example,
        /// 10 rows with 3 duplicates and 1 failing row return 6.
        /// </summary>
        public async Task<int> UpsertBatchAsync(int kontoId, IReadOnlyList<EmailReceivedModel> rows)
        {
            // A null list returns 0 without opening a connection. An empty list also returns 0,
            // because the loop body never runs.
            if (rows == null) return 0;
            int inserted = 0;
            foreach (var row in rows)
            {
                // The account id is written into each row before its duplicate check, so the check
                // and the insert use the batch's account, not the row's own value.
                row.KontoId = kontoId;
                try
                {
                    // Rows are handled one after another, each with its own connection; a row's
                    // failure is caught so the remaining rows are still tried.
                    if (await AddIfNewAsync(row)) inserted++;
                }
                catch
                {
                    // einzelne Fehler nicht alle abbrechen
                }
            }
            return inserted;
        }

        /// <summary>
        /// Returns every stored mail linked to the given customer within the current firm, across
        /// all accounts and folders, newest first, as full rows.
        /// </summary>
        public async Task<ObservableCollection<EmailReceivedModel>> GetForKundeAsync(int kundeId)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND kunde_id=@kunde_id
ORDER BY datum DESC;";
            // The firm filter uses the provider's current value on every query, so mails of other
            // firms never appear even for a matching customer id.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kunde_id", kundeId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<EmailReceivedModel>(r));
            return new ObservableCollection<EmailReceivedModel>(list);
        }

        /// <summary>
        /// Same as the customer lookup, but filtered by the linked document id. An id with no links
        /// returns an empty collection, not null.
        /// </summary>
        public async Task<ObservableCollection<EmailReceivedModel>> GetForDokumentAsync(int dokumentId)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND dokument_id=@dokument_id
ORDER BY datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@dokument_id", dokumentId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<EmailReceivedModel>(r));
            return new ObservableCollection<EmailReceivedModel>(list);
        }

        /// <summary>
        /// Loads full rows for a set of ids in one query. A null or empty set returns an empty
        /// collection without touching the database.
        /// </summary>
        public async Task<ObservableCollection<EmailReceivedModel>> GetByIdsAsync(IReadOnlyCollection<int> ids)
        {
            var list = new List<EmailReceivedModel>();
            if (ids == null || ids.Count == 0) return new ObservableCollection<EmailReceivedModel>(list);
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            var phs = new List<string>();
            int i = 0;
            // One numbered parameter is created per id. For ids {7, 9} the clause becomes IN
            // (@id0,@id1) with @id0=7 and @id1=9, so no id value is ever written into the SQL
            // text.
            foreach (var idv in ids)
            {
                var p = "@id" + i++;
                phs.Add(p);
                cmd.Parameters.AddWithValue(p, idv);
            }
            cmd.CommandText = $@"
SELECT * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND id IN ({string.Join(",", phs)})
ORDER BY datum DESC;";
            // Ids belonging to another firm are silently left out, so the result can hold fewer
            // rows than ids were passed.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<EmailReceivedModel>(r));
            return new ObservableCollection<EmailReceivedModel>(list);
        }

        /// <summary>
        /// Sets both links together. Passing null for either one writes SQL NULL, which clears that
        /// link, so a call with only a customer id also removes any document link.
        /// </summary>
        public async Task UpdateLinkAsync(int id, int? kundeId, int? dokumentId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET kunde_id=@kunde_id, dokument_id=@dokument_id
WHERE firma_id=@firma_id AND Id=@id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", id);
            // The cast to object lets the null-coalescing pick DBNull.Value; AddWithValue with a
            // plain null would not send a NULL value.
            cmd.Parameters.AddWithValue("@kunde_id",    (object?)kundeId   ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dokument_id", (object?)dokumentId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        // ── Inbox-Methoden ─────────────────────────────────────────────────

        private static EmailReceivedModel MapHeader(SqlDataReader r)
        {
            // Reads by column position, so the SELECT must list the columns in HeaderCols order.
            // Uid, datum, is_seen and has_attachments are read without a null check and must hold
            // values. Text columns become "", except ColorKey and AiCategory, which stay null.
            return new EmailReceivedModel
            {
                FolderPath      = r.IsDBNull(0) ? "" : r.GetString(0),
                Uid             = r.GetInt64(1),
                EmailFrom       = r.IsDBNull(2) ? "" : r.GetString(2),
                EmailFromName   = r.IsDBNull(3) ? "" : r.GetString(3),
                Betreff         = r.IsDBNull(4) ? "" : r.GetString(4),
                Datum           = r.GetDateTime(5),
                IsSeen          = r.GetBoolean(6),
                HasAttachments  = r.GetBoolean(7),
                PreviewSnippet  = r.IsDBNull(8) ? "" : r.GetString(8),
                ColorKey        = r.IsDBNull(9) ? null : r.GetString(9),
                IsFavorite      = !r.IsDBNull(10) && r.GetBoolean(10),
                GroupId         = r.IsDBNull(11) ? (int?)null : r.GetInt32(11),
                Status          = r.IsDBNull(12) ? 0     : r.GetInt32(12),
                AssigneeUserId  = r.IsDBNull(13) ? (Guid?)null : r.GetGuid(13),
                AiCategory      = r.IsDBNull(14) ? null : r.GetString(14),
                EmailTo         = r.IsDBNull(15) ? "" : r.GetString(15),
                FolderRole      = r.IsDBNull(16) ? "" : r.GetString(16),
            };
        }

        // Pro Ordner: Total + Unread.
        public async Task<IReadOnlyList<EmailReceivedFolderInfo>> GetFoldersAsync(int kontoId)
        {
            // Builds one entry per distinct folder_path and folder_role pair of the account.
            // Unread counts rows with is_seen=0; a folder with 5 rows, 2 of them unseen, yields
            // TotalCount 5 and UnreadCount 2.
            var list = new List<EmailReceivedFolderInfo>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Grouping also by folder_role means one path stored with two different roles appears
            // as two entries.
            cmd.CommandText = @"
SELECT folder_path, folder_role, COUNT(*) AS total,
       SUM(CASE WHEN is_seen=0 THEN 1 ELSE 0 END) AS unread
FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id
GROUP BY folder_path, folder_role;";
            cmd.Parameters.AddWithValue("@firma_id",   _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",   kontoId);
            // COUNT(*) comes back as int, matching GetInt32. The unread sum defaults to 0 if the
            // database returns NULL for it.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new EmailReceivedFolderInfo
                {
                    FolderPath  = r.IsDBNull(0) ? "" : r.GetString(0),
                    FolderRole  = r.IsDBNull(1) ? "" : r.GetString(1),
                    TotalCount  = r.GetInt32(2),
                    UnreadCount = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                });
            }
            return list;
        }

        // LEICHTE Liste pro Ordner mit Paging — kein kunde_id, kein konto_id,
        // kein ai_summary_text, kein Body.
        public async Task<IReadOnlyList<EmailReceivedModel>> GetHeadersAsync(int kontoId, string folderPath, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // OFFSET/FETCH needs the ORDER BY. With skip=40 and take=20, rows 41 to 60 by
            // descending datum are returned. SQL Server rejects a negative skip and a take below
            // 1.
            cmd.CommandText = @"
SELECT folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path
ORDER BY datum DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@skip",        skip);
            cmd.Parameters.AddWithValue("@take",        take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        // Einzelne Mail voll laden (Body, AI-Felder, ...).
        public async Task<EmailReceivedModel?> GetByUidAsync(int kontoId, string folderPath, long uid)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync()) return SqlModelMapper.Map<EmailReceivedModel>(r);
            return null;
        }

        /// <summary>
        /// Matches the query as a substring of subject, sender address or body text, and returns at
        /// most take header rows. There is no skip parameter, so there is no paging.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> SearchAsync(int kontoId, string folderPath, string query, int take)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // bodyText is searched but not selected, so the header rows do not carry the body even
            // when the match came from it.
            cmd.CommandText = $@"
SELECT TOP (@take) folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path
  AND (betreff LIKE @q OR emailFrom LIKE @q OR bodyText LIKE @q)
ORDER BY datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@take",        take);
            // The query is wrapped in % on both sides for a substring match. A null query yields
            // "%%", which matches every non-null value in the three columns.
            cmd.Parameters.AddWithValue("@q",           "%" + query + "%");
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        /// <summary>
        /// Updates the seen flag of a single mail. A non-matching key changes no row and raises no
        /// error.
        /// </summary>
        public async Task SetSeenAsync(int kontoId, string folderPath, long uid, bool seen)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_seen=@seen
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@seen",        seen);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the uids of unseen mails in one folder, in no particular order since the query
        /// has no ORDER BY.
        /// </summary>
        public async Task<IReadOnlyList<long>> GetUnseenUidsAsync(int kontoId, string folderPath)
        {
            var result = new List<long>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT uid FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND is_seen=0;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) result.Add(Convert.ToInt64(r.GetValue(0)));
            return result;
        }

        /// <summary>
        /// The is_seen=0 filter limits the update to rows that actually change. Rows already seen
        /// are not written again.
        /// </summary>
        public async Task SetAllSeenAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_seen=1
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND is_seen=0;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes the single mail by account, folder path and uid. If rows exist under several
        /// uidvalidity values, all of them are removed.
        /// </summary>
        public async Task RemoveAsync(int kontoId, string folderPath, long uid)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes every stored mail of that folder for the account within the current firm.
        /// </summary>
        public async Task RemoveFolderAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A null color key writes SQL NULL, which MapHeader reads back as a null ColorKey.
        /// </summary>
        public async Task SetColorAsync(int kontoId, string folderPath, long uid, string? colorKey)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET color_key=@color_key
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@color_key",   (object?)colorKey ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Sets or clears the favorite flag. GetFavoritesAsync returns only rows where this flag is
        /// 1.
        /// </summary>
        public async Task SetFavoriteAsync(int kontoId, string folderPath, long uid, bool favorite)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_favorite=@fav
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@fav",         favorite);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A null group id writes SQL NULL and removes the mail from any group, so it no longer
        /// appears in GetByGroupsAsync.
        /// </summary>
        public async Task SetGroupAsync(int kontoId, string folderPath, long uid, int? groupId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET group_id=@group_id
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@group_id",    (object?)groupId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Pages through favorites of the account across all its folders, since no folder filter is
        /// applied, newest first.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetFavoritesAsync(int kontoId, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND is_favorite=1
ORDER BY datum DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@skip",     skip);
            cmd.Parameters.AddWithValue("@take",     take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        /// <summary>
        /// The status is stored as a plain integer. GetByStatusAsync matches it exactly, and
        /// MapHeader turns NULL into 0.
        /// </summary>
        public async Task SetStatusAsync(int kontoId, string folderPath, long uid, int status)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET status=@status
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@status",      status);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Assigns or clears the responsible user for one mail.
        /// </summary>
        public async Task SetAssigneeAsync(int kontoId, string folderPath, long uid, Guid? userId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET assignee_user_id=@assignee
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            // The parameter type is declared explicitly, so a null assignee is still sent as a
            // uniqueidentifier NULL rather than a value whose type would be inferred from DBNull.
            cmd.Parameters.Add("@assignee", SqlDbType.UniqueIdentifier).Value = (object?)userId ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Pages through one folder's mails with the exact status value, newest first.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetByStatusAsync(int kontoId, string folderPath, int status, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND status=@status
ORDER BY datum DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@status",      status);
            cmd.Parameters.AddWithValue("@skip",        skip);
            cmd.Parameters.AddWithValue("@take",        take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        // Alle Mails einer oder mehrerer Gruppen — ueber alle Konten + Ordner hinweg.
        public async Task<IReadOnlyList<EmailReceivedModel>> GetByGroupsAsync(IReadOnlyList<int> groupIds, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            if (groupIds == null || groupIds.Count == 0) return list;
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            // One parameter per group id: for [3, 5] the clause becomes IN (@g0,@g1).
            var phs = new List<string>();
            for (int i = 0; i < groupIds.Count; i++)
            {
                phs.Add("@g" + i);
                cmd.Parameters.AddWithValue("@g" + i, groupIds[i]);
            }

            // konto_id is appended after the header columns, so MapHeader's ordinals 0 to 16 stay
            // valid and the extra column sits at position 17.
            cmd.CommandText = $@"
SELECT {HeaderCols}, konto_id FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND group_id IN ({string.Join(",", phs)})
ORDER BY datum DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@skip",     skip);
            cmd.Parameters.AddWithValue("@take",     take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var h = MapHeader(r);
                // The ordinal is looked up by name on every row. A NULL account becomes 0, the
                // same value the backfill treats as unassigned.
                var ordKonto = r.GetOrdinal("konto_id");
                h.KontoId = r.IsDBNull(ordKonto) ? 0 : r.GetInt32(ordKonto);
                list.Add(h);
            }
            return list;
        }

        // Backfill: Mails ohne kontoId einem Konto zuordnen.
        public async Task BackfillKontoIdAsync(int kontoId)
        {
            // An id of 0 or below is ignored, so the backfill never writes the unassigned marker
            // itself or a negative account.
            if (kontoId <= 0) return;
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET konto_id=@konto_id
WHERE firma_id=@firma_id AND konto_id=0;";
            cmd.Parameters.AddWithValue("@firma_id",  _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",  kontoId);
            await cmd.ExecuteNonQueryAsync();
        }

        // ── AI-Cache ────────────────────────────────────────────────────

        public async Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid,
            string? category, string? dataJson, string? lang)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived
SET ai_category=@cat, ai_data_json=@daten, ai_lang=@lang, ai_analyzed_at=SYSUTCDATETIME()
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@cat",         (object?)category ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@daten",       (object?)dataJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lang",        (object?)lang     ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Stores or clears the AI summary text. The header lists do not select this column, so
        /// only the full-row lookups return it.
        /// </summary>
        public async Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, string? summary)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET ai_summary_text=@summary
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid",         uid);
            cmd.Parameters.AddWithValue("@summary",     (object?)summary ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Pages through mails of one folder with exactly the given AI category, newest first.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetByAiCategoryAsync(
            int kontoId, string folderPath, string category, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND ai_category=@cat
ORDER BY datum DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id",    _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id",    kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            // A null category is compared as "", so it finds rows with an empty category but not
            // rows whose ai_category is NULL.
            cmd.Parameters.AddWithValue("@cat",         category ?? "");
            cmd.Parameters.AddWithValue("@skip",        skip);
            cmd.Parameters.AddWithValue("@take",        take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }
    }
}
