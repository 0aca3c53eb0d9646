/*
 * Reads and writes email templates, template folders and sent-template records, each limited to a
 * firm id. Every method opens and disposes its own connection from the factory and reads firm and
 * user ids from the providers at call time. Template and sent-template inserts, and template
 * updates, go through GetCtx, which requires a non-empty user id and stamps the current firm and
 * user onto the model. Folder methods and deletes use only the firm id and hand-written SQL. Lists
 * come back as ObservableCollection, built from a List after the reader is drained.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailTemplateRepository : IEmailTemplateRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Queried per operation; folder methods and deletes depend only on this, never on the user
        /// provider.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Supplies insert and update SQL plus parameter filling for the template and sent-template
        /// model types.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlEmailTemplateRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Shared by the methods that write template rows: throws when no user id is set, so
        /// nothing reaches the database in that case; a firm id of 0 passes.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            var uid = _userIdProvider();

            if (uid == null || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, uid.Value);
        }


        public async Task<ObservableCollection<EmailTemplatesModel>> GetTemplatesForCurrentFirmaAsync()
        {
            var list = new List<EmailTemplatesModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Highest Id first; an empty result gives an empty collection.
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailTemplates
WHERE firma_id = @firma_id
ORDER BY Id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailTemplatesModel>(r));

            return new ObservableCollection<EmailTemplatesModel>(list);
        }

        public async Task<EmailTemplatesModel> AddTemplateAsync(EmailTemplatesModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var ctx = GetCtx();
            // The caller's model is stamped with the current firm and user before the insert, and
            // the same object is returned.
            model.FirmaID = ctx.firma_id;
            model.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<EmailTemplatesModel>(con, "EmailTemplates");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, model, ctx);

            // The scalar result is taken as the new key; if it is null or not an integer, model.ID
            // keeps the value it came in with.
            var o = await cmd.ExecuteScalarAsync();
            if (o != null && int.TryParse(o.ToString(), out var id))
                model.ID = id;

            return model;
        }

        public async Task<EmailTemplatesModel> UpdateTemplateAsync(EmailTemplatesModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var ctx = GetCtx();
            model.FirmaID = ctx.firma_id;
            model.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The builder gets the table and the column names "id" and "firma_id"; FillParams then
            // receives the model's ID as a separate argument.
            var plan = await _builder.BuildUpdateAsync<EmailTemplatesModel>(con, "EmailTemplates", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx, model.ID);

            var rows = await cmd.ExecuteNonQueryAsync();
            // Zero affected rows, e.g. an ID with no matching row, returns null instead of the
            // model, so callers must check for null.
            return rows > 0 ? model : null;
        }

        public async Task<bool> DeleteTemplateAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // With the firm id in the WHERE clause, an id from another firm deletes nothing and
            // returns false.
            cmd.CommandText = @"
DELETE FROM dbo.EmailTemplates
WHERE Id = @id AND firma_id = @firma_id;";

            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0;
        }

        public async Task<ObservableCollection<EmailTemplateFolder>> GetFoldersForCurrentFirmaAsync()
        {
            var list = new List<EmailTemplateFolder>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Sorted by sort_order, then by name for equal orders.
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailTemplateFolders
WHERE firma_id = @firma_id
ORDER BY sort_order, name;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailTemplateFolder>(r));

            return new ObservableCollection<EmailTemplateFolder>(list);
        }

        public async Task<EmailTemplateFolder> AddFolderAsync(EmailTemplateFolder folder)
        {
            if (folder == null) throw new ArgumentNullException(nameof(folder));

            // Only the firm is set; folders carry no user id, so this works without a user in
            // context.
            folder.FirmaID = _firmaIdProvider();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // OUTPUT INSERTED.id returns the new key as the scalar, and created_at comes from the
            // server clock rather than the model.
            cmd.CommandText = @"
INSERT INTO dbo.EmailTemplateFolders (firma_id, name, sort_order, created_at)
OUTPUT INSERTED.id
VALUES (@firma_id, @name, @sort_order, GETDATE());";

            cmd.Parameters.AddWithValue("@firma_id", folder.FirmaID);
            // A null name is stored as an empty string; UpdateFolderAsync does the same.
            cmd.Parameters.AddWithValue("@name", folder.Name ?? "");
            cmd.Parameters.AddWithValue("@sort_order", folder.SortOrder);

            var o = await cmd.ExecuteScalarAsync();
            if (o != null && int.TryParse(o.ToString(), out var id))
                folder.ID = id;

            return folder;
        }

        public async Task<EmailTemplateFolder> UpdateFolderAsync(EmailTemplateFolder folder)
        {
            if (folder == null) throw new ArgumentNullException(nameof(folder));

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only name and sort order change. The firm id comes from the provider, not from
            // folder.FirmaID, so a folder of another firm is left untouched and null is returned.
            cmd.CommandText = @"
UPDATE dbo.EmailTemplateFolders
SET name = @name, sort_order = @sort_order
WHERE id = @id AND firma_id = @firma_id;";

            cmd.Parameters.AddWithValue("@name", folder.Name ?? "");
            cmd.Parameters.AddWithValue("@sort_order", folder.SortOrder);
            cmd.Parameters.AddWithValue("@id", folder.ID);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0 ? folder : null;
        }

        public async Task<bool> DeleteFolderAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            // Read once so both statements use the same firm even if the provider's value changes
            // in between.
            var firmaId = _firmaIdProvider();

            // erst Templates aus diesem Ordner lösen
            using (var cmd = con.CreateCommand())
            {
                // Runs first so no template of this firm still refers to the folder id once it is
                // gone; the templates stay, only their folder_id becomes NULL.
                cmd.CommandText = @"
UPDATE dbo.EmailTemplates SET folder_id = NULL
WHERE folder_id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                await cmd.ExecuteNonQueryAsync();
            }

            // dann Ordner löschen
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
DELETE FROM dbo.EmailTemplateFolders WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", firmaId);

                // True only when a folder row was removed; how many templates the first statement
                // detached is not considered.
                var rows = await cmd.ExecuteNonQueryAsync();
                return rows > 0;
            }
        }


        /// <summary>
        /// Uses the firm id passed in rather than the provider, so the caller chooses which firm's
        /// sent records are listed, highest Id first.
        /// </summary>
        public async Task<ObservableCollection<EmailTemplatesSendedModel>> GetSendedTemplatesForFirmaAsync(int firma_id)
        {
            var list = new List<EmailTemplatesSendedModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailTemplatesSended
WHERE firma_id = @firma_id
ORDER BY Id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailTemplatesSendedModel>(r));

            return new ObservableCollection<EmailTemplatesSendedModel>(list);
        }

        public async Task<EmailTemplatesSendedModel> AddSendedTemplateAsync(EmailTemplatesSendedModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // As with templates, requires a user id and stamps firm and user on the model before
            // inserting.
            var ctx = GetCtx();
            model.FirmaID = ctx.firma_id;
            model.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<EmailTemplatesSendedModel>(con, "EmailTemplatesSended");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, model, ctx);

            var o = await cmd.ExecuteScalarAsync();
            // The new key is written back only when the scalar parses as an integer; otherwise
            // model.ID is unchanged.
            if (o != null && int.TryParse(o.ToString(), out var id))
                model.ID = id;

            return model;
        }
    }
}
