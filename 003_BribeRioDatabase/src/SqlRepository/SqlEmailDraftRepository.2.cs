/*
 * Stores and reads e-mail drafts in dbo.EmailDrafts, limited to the firma id returned by the
 * injected provider. Saving first resolves the firma and user context and writes it onto the
 * model. It then reuses the newest row with the same draft key when the model has no id, and lets
 * SqlAutoCommandBuilder produce the INSERT or UPDATE. Loading, listing and deleting call the firma
 * provider directly and need no user id. Every public method creates, opens and disposes its own
 * connection.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailDraftRepository : IEmailDraftRepository
    {
        /// <summary>
        /// Invoked once per public method; each connection it returns is opened and disposed by
        /// that method.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Shared by all calls of this instance to build the SQL text and parameter filling for
        /// EmailDrafts.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEmailDraftRepository(Func<SqlConnection> connectionFactory,
                                       Func<int> firmaIdProvider,
                                       Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Both providers are read at call time, so each save sees the current firma and user; a
        /// null or empty user id throws before any connection is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var fid = _firmaIdProvider();
            var uid = _userIdProvider();
            if (uid == null || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(fid, uid.Value);
        }

        public async Task<EmailDraftModel> SaveDraftAsync(EmailDraftModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var ctx = GetCtx();
            model.FirmaID = ctx.firma_id;
            model.User_Id = ctx.UserId;
            // Only a default timestamp is replaced, so an UpdatedAt set by the caller is kept; the
            // fallback is local time, not UTC.
            if (model.UpdatedAt == default) model.UpdatedAt = DateTime.Now;
            model.NormalizeForPersistence();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Existiert bereits ein Draft mit demselben draft_key? Dann UPDATE statt Neu-Anlage.
            if (model.ID == 0 && !string.IsNullOrWhiteSpace(model.DraftKey))
            {
                using var find = con.CreateCommand();
                find.CommandText = @"
SELECT TOP 1 Id FROM dbo.EmailDrafts
WHERE firma_id = @firma_id AND draft_key = @draft_key
ORDER BY Id DESC;";
                find.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                find.Parameters.AddWithValue("@draft_key", model.DraftKey);
                var existing = await find.ExecuteScalarAsync();
                // The scalar is parsed through its string form. With no match, existing is null,
                // ID stays 0 and the insert branch runs. ORDER BY Id DESC picks the newest of
                // several rows sharing the key.
                if (existing != null && int.TryParse(existing.ToString(), out var existId))
                    model.ID = existId;
            }

            if (model.ID == 0)
            {
                var plan = await _builder.BuildInsertAsync<EmailDraftModel>(con, "EmailDrafts");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, model, ctx);
                // If the command returns a value that parses as an int, it becomes the model's ID;
                // otherwise ID stays 0.
                var obj = await cmd.ExecuteScalarAsync();
                if (obj != null && int.TryParse(obj.ToString(), out var newId))
                    model.ID = newId;
            }
            else
            {
                var plan = await _builder.BuildUpdateAsync<EmailDraftModel>(con, "EmailDrafts");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                // The row id comes either from the caller or from the draft-key lookup above.
                plan.FillParams(cmd, model, ctx, id: model.ID);
                await cmd.ExecuteNonQueryAsync();
            }
            return model;
        }

        public async Task<EmailDraftModel?> LoadLatestDraftAsync(int? kundeId, int? dokumentId, string? dokumentArt)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Each null-safe pair lets a null argument match only rows where that column is NULL,
            // and a value match by equality; for example kundeId 5 with dokumentId null finds
            // drafts for customer 5 that have no document.
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EmailDrafts
WHERE firma_id = @firma_id
  AND ((@kunde_id    IS NULL AND kunde_id    IS NULL) OR kunde_id    = @kunde_id)
  AND ((@dokument_id IS NULL AND dokument_id IS NULL) OR dokument_id = @dokument_id)
  AND ((@dokumentArt IS NULL AND dokumentArt IS NULL) OR dokumentArt = @dokumentArt)
ORDER BY updated_at DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // C# nulls are replaced by DBNull.Value so the parameters go to the server as SQL NULL
            // and the IS NULL tests apply.
            cmd.Parameters.AddWithValue("@kunde_id", (object?)kundeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dokument_id", (object?)dokumentId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dokumentArt", (object?)dokumentArt ?? DBNull.Value);

            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row, the latest by updated_at and then Id, is mapped; no match
            // returns null.
            if (await r.ReadAsync())
                return SqlModelMapper.Map<EmailDraftModel>(r);
            return null;
        }

        public async Task<List<EmailDraftModel>> ListDraftsAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailDrafts
WHERE firma_id = @firma_id
ORDER BY updated_at DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var list = new List<EmailDraftModel>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailDraftModel>(r));
            return list;
        }

        public async Task<bool> DeleteByKeyAsync(string draftKey)
        {
            // A blank key returns false without a database call; otherwise true means at least one
            // row with that key was deleted in the current firma.
            if (string.IsNullOrWhiteSpace(draftKey)) return false;
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.EmailDrafts
WHERE draft_key = @draft_key AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@draft_key", draftKey);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            var n = await cmd.ExecuteNonQueryAsync();
            return n > 0;
        }
    }
}
