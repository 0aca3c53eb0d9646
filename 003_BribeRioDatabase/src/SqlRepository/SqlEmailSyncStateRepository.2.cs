/*
 * Stores per-account, per-folder mail sync progress in dbo.EmailSyncState, scoped to the firm id
 * the provider returns at call time. Each public method opens its own connection from the factory,
 * runs parameterised SQL and disposes everything before returning, so no connection is shared
 * between calls. Reads, deletes and the backfill need only the firm id, while UpsertAsync goes
 * through GetCtx and so also needs a non-empty user id. A row is identified by firm, account id
 * and folder path, with a null path stored and matched as an empty string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailSyncStateRepository : IEmailSyncStateRepository
    {
        /// <summary>
        /// Invoked anew by every method, so each operation works on a fresh connection that the
        /// method itself disposes.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call rather than cached in the constructor, so a change of firm in the
        /// provider takes effect on the next operation.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only GetCtx reads this, so only UpsertAsync fails when no user is set.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder per repository instance; UpsertAsync asks it for the insert SQL and the
        /// parameter filling.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlEmailSyncStateRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the firm/user context for writes. Throws when the user provider yields null or
        /// Guid.Empty; the firm id is passed through unchecked, so 0 is accepted.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            var uid = _userIdProvider();

            if (uid == null || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, uid.Value);
        }

        public async Task<EmailSyncStateModel> GetAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EmailSyncState
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            // A null path is sent as an empty string, the same mapping RemoveAsync and UpsertAsync
            // use, so null and "" address the same row.
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");

            using var r = await cmd.ExecuteReaderAsync();
            // TOP 1 means that if several rows share the key, only the one the server returns
            // first is mapped; no row yields null.
            if (await r.ReadAsync())
                return SqlModelMapper.Map<EmailSyncStateModel>(r);

            return null;
        }

        public async Task<IReadOnlyList<EmailSyncStateModel>> GetAllAsync(int kontoId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.EmailSyncState
WHERE firma_id=@firma_id AND konto_id=@konto_id;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);

            using var r = await cmd.ExecuteReaderAsync();
            // An account with no rows gives an empty list, never null.
            var liste = new List<EmailSyncStateModel>();
            while (await r.ReadAsync())
                liste.Add(SqlModelMapper.Map<EmailSyncStateModel>(r));

            return liste;
        }

        public async Task RemoveAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailSyncState
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");

            // Deleting a missing row is not an error; the affected count is discarded.
            await cmd.ExecuteNonQueryAsync();
        }

        // robust upsert (wenn PK Id ist: wir machen INSERT oder UPDATE via SELECT TOP 1 Id)
        public async Task UpsertAsync(EmailSyncStateModel state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));

            // Fails before any connection is opened if no user id is set.
            var ctx = GetCtx();
            // Overwrites firm and user on the caller's object, so the saved row belongs to the
            // current context whatever the model carried.
            state.FirmaId = ctx.firma_id;
            state.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // existiert?
            int existingId = 0;
            using (var check = con.CreateCommand())
            {
                check.CommandText = "SELECT TOP 1 Id FROM dbo.EmailSyncState WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";
                check.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                check.Parameters.AddWithValue("@konto_id", state.KontoId);
                check.Parameters.AddWithValue("@folder_path", state.FolderPath ?? "");

                // ExecuteScalarAsync returns null when no row matches; a DBNull or non-numeric
                // value fails TryParse, so existingId stays 0 and the insert path is taken.
                var o = await check.ExecuteScalarAsync();
                if (o != null && int.TryParse(o.ToString(), out var id))
                    existingId = id;
            }

            // Only a positive Id counts as existing. The UPDATE touches only the four sync
            // columns, so firm, user, account and path of the existing row stay as they were.
            if (existingId > 0)
            {
                using var update = con.CreateCommand();
                update.CommandText = @"
UPDATE dbo.EmailSyncState
SET uidvalidity=@uidvalidity, last_uid=@last_uid, last_synced_at=@last_synced_at, synced_count=@synced_count
WHERE Id=@id;";

                update.Parameters.AddWithValue("@uidvalidity", state.UidValidity);
                update.Parameters.AddWithValue("@last_uid", state.LastUid);
                update.Parameters.AddWithValue("@last_synced_at", state.LastSyncedAt);
                update.Parameters.AddWithValue("@synced_count", state.SyncedCount);
                update.Parameters.AddWithValue("@id", existingId);

                await update.ExecuteNonQueryAsync();
                return;
            }

            // insert via Builder
            var plan = await _builder.BuildInsertAsync<EmailSyncStateModel>(con, "EmailSyncState");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, state, ctx);

            await cmd.ExecuteScalarAsync();
        }

        public async Task BackfillKontoIdAsync(int kontoId)
        {
            // Zero or negative ids are ignored, since 0 marks the rows being migrated.
            if (kontoId <= 0) return;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // migriert old state rows (konto_id=0) des firma_id
            using var cmd = con.CreateCommand();
            // Every row of the current firm with konto_id 0 moves to the given account, e.g. with
            // kontoId 5 all such rows get konto_id 5, whatever their folder.
            cmd.CommandText = @"UPDATE dbo.EmailSyncState SET konto_id=@konto_id
WHERE firma_id=@firma_id AND konto_id=0;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
