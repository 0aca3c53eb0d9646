/*
 * Stores email drafts per firm in dbo.EmailDrafts and guards concurrent edits with a revision
 * number (optimistic concurrency). SaveDraftAsync and DeleteByKeyAsync each open a serializable
 * transaction, lock the row for a draft key, and compare its stored revision with the one the
 * caller read; a mismatch throws EmailDraftConflictException. Deletion is soft: the row stays,
 * with is_deleted set and the revision raised. The read methods return only rows that are not
 * deleted, newest first, and are scoped by firm only. Only the write paths that go through GetCtx
 * need a user id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailDraftRepository : IEmailDraftRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Builds the INSERT and UPDATE plans used by SaveDraftAsync. Each call passes the open
        /// connection and transaction, so plans are built inside the same transaction.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEmailDraftRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Reads both providers on every call, so firm and user are resolved per operation rather
        /// than per repository instance. A null or Guid.Empty user id throws before any connection
        /// is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        /// <summary>
        /// The caller passes the revision it last read: 0 for a new draft, otherwise the stored
        /// value. On success, the returned copy holds the new revision and the database id. The
        /// caller's own object is left unchanged.
        /// </summary>
        public async Task<EmailDraftModel> SaveDraftAsync(EmailDraftModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(model.DraftKey))
                throw new ArgumentException("DraftKey is required.", nameof(model));

            // Detach from the caller's (shared, long-lived) object so we don't mutate it.
            // Deep-clone via Newtonsoft.Json.
            model = JsonConvert.DeserializeObject<EmailDraftModel>(JsonConvert.SerializeObject(model));

            // Captured before Revision is overwritten below. Every conflict check compares against
            // this value.
            var expectedRevision = model.Revision;
            var ctx = GetCtx();
            // Firm and user always come from the context, so any FirmaID or User_Id the caller set
            // is replaced.
            model.FirmaID = ctx.firma_id;
            model.User_Id = ctx.UserId;
            model.UpdatedAt = DateTime.UtcNow;
            model.NormalizeForPersistence();

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Serializable isolation, together with UPDLOCK/HOLDLOCK, also locks the key range
            // when no row exists yet. Two concurrent first saves of the same key therefore run one
            // after the other: the second one finds the row and fails the revision check.
            using var tx = con.BeginTransaction(System.Data.IsolationLevel.Serializable);

            using (var find = con.CreateCommand())
            {
                find.Transaction = tx;
                find.CommandText = @"
SELECT Id, revision, is_deleted FROM dbo.EmailDrafts WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND draft_key = @draft_key;";
                find.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                find.Parameters.AddWithValue("@draft_key", model.DraftKey);
                // The reader is disposed when this block ends. This must happen before the insert
                // or update runs on the same connection.
                using var reader = await find.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    var existingRevision = reader.GetInt64(1);
                    var isDeleted = reader.GetBoolean(2);
                    // A soft-deleted row with this key always conflicts, so a deleted key cannot
                    // be saved again through this method. Example: the caller read revision 3; if
                    // another save has since raised it to 4, then 4 != 3 and this throws.
                    if (isDeleted || existingRevision != expectedRevision)
                        throw new EmailDraftConflictException(model.DraftKey);
                    model.ID = reader.GetInt32(0);
                }
                else
                {
                    // no live row with this key — only valid as a first insert
                    if (expectedRevision != 0)
                        throw new EmailDraftConflictException(model.DraftKey);
                    model.ID = 0;
                }
            }

            // Example: expected 3 gives stored 4; a first insert (expected 0) gives 1. The checked
            // context throws OverflowException instead of wrapping at long.MaxValue.
            model.Revision = checked(expectedRevision + 1);
            model.IsDeleted = false; // an active draft row is never deleted

            if (model.ID == 0)
            {
                var insertPlan = await _builder.BuildInsertAsync<EmailDraftModel>(con, "EmailDrafts", tx);
                using var insCmd = con.CreateCommand();
                insCmd.Transaction = tx;
                insCmd.CommandText = insertPlan.Sql;
                insertPlan.FillParams(insCmd, model, ctx);
                var newIdObj = await insCmd.ExecuteScalarAsync();
                // If the scalar is null or does not parse as an int, ID stays 0 in the returned
                // model.
                if (newIdObj != null && int.TryParse(newIdObj.ToString(), out var newId))
                    model.ID = newId;
            }
            else
            {
                // The plan is built with id and firma_id as its key columns, so the update only
                // touches this firm's row with model.ID.
                var updatePlan = await _builder.BuildUpdateAsync<EmailDraftModel>(con, "EmailDrafts", "id", "firma_id", tx);
                using var updCmd = con.CreateCommand();
                updCmd.Transaction = tx;
                updCmd.CommandText = updatePlan.Sql;
                updatePlan.FillParams(updCmd, model, ctx, model.ID);
                var affected = await updCmd.ExecuteNonQueryAsync();
                // The row is locked within this transaction, so anything other than exactly one
                // affected row is reported as a conflict rather than committed.
                if (affected != 1)
                    throw new EmailDraftConflictException(model.DraftKey);
            }

            await tx.CommitAsync();
            return model;
        }

        /// <summary>
        /// A null argument matches only rows where that column is NULL; it is not a wildcard.
        /// Example: kundeId null and dokumentId 7 match only rows with kunde_id NULL and
        /// dokument_id 7. Returns null when nothing matches.
        /// </summary>
        public async Task<EmailDraftModel> LoadLatestDraftAsync(int? kundeId, int? dokumentId, string dokumentArt)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EmailDrafts
WHERE firma_id = @firma_id AND is_deleted = 0
  AND ((@kunde_id    IS NULL AND kunde_id    IS NULL) OR kunde_id    = @kunde_id)
  AND ((@dokument_id IS NULL AND dokument_id IS NULL) OR dokument_id = @dokument_id)
  AND ((@dokumentArt IS NULL AND dokumentArt IS NULL) OR dokumentArt = @dokumentArt)
ORDER BY updated_at DESC, Id DESC;";
            // Uses the firm provider directly, so reading needs no user id.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kunde_id", (object?)kundeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dokument_id", (object?)dokumentId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dokumentArt", (object?)dokumentArt ?? DBNull.Value);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<EmailDraftModel>(r);

            return null;
        }

        /// <summary>
        /// Returns all non-deleted drafts of the firm, newest first; Id DESC breaks ties between
        /// equal timestamps. Returns an empty list when there are none.
        /// </summary>
        public async Task<List<EmailDraftModel>> ListDraftsAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailDrafts
WHERE firma_id = @firma_id AND is_deleted = 0
ORDER BY updated_at DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var list = new List<EmailDraftModel>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailDraftModel>(r));
            return list;
        }

        /// <summary>
        /// A blank key returns false without touching the database. Pass expectedRevision 0 to
        /// delete without knowing a revision; in that case a missing row is not an error.
        /// </summary>
        public async Task<bool> DeleteByKeyAsync(string draftKey, long expectedRevision)
        {
            if (string.IsNullOrWhiteSpace(draftKey)) return false;
            if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction(System.Data.IsolationLevel.Serializable);

            using (var find = con.CreateCommand())
            {
                find.Transaction = tx;
                find.CommandText = @"SELECT revision, is_deleted FROM dbo.EmailDrafts WITH (UPDLOCK, HOLDLOCK)
WHERE draft_key = @key AND firma_id = @firma;";
                find.Parameters.AddWithValue("@key", draftKey);
                find.Parameters.AddWithValue("@firma", _firmaIdProvider());
                using var reader = await find.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                {
                    // A caller that expected a stored revision but finds no row gets a conflict,
                    // not a silent false.
                    if (expectedRevision > 0)
                        throw new EmailDraftConflictException(draftKey);
                    return false; // explicit key-only delete: nothing to do
                }

                var isDeleted = reader.GetBoolean(1);
                // Checked before the revision, so repeating a delete returns false whatever
                // revision is passed.
                if (isDeleted)
                    return false; // already soft-deleted: idempotent no-op

                var liveRevision = reader.GetInt64(0);
                if (expectedRevision != liveRevision)
                    throw new EmailDraftConflictException(draftKey);
            }

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
UPDATE dbo.EmailDrafts SET is_deleted = 1, revision = revision + 1, updated_at = SYSUTCDATETIME()
WHERE draft_key = @draft_key AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@draft_key", draftKey);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            var affected = await cmd.ExecuteNonQueryAsync();
            // Evaluated before commit. The row is locked, so this is true whenever the
            // existing-row checks above passed.
            bool deleted = affected > 0;
            await tx.CommitAsync();
            return deleted;
        }
    }
}
