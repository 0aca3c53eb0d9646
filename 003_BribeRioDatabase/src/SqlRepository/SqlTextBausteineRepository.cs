/*
 * Stores and reads text blocks in dbo.TextBausteine, scoped to the firma id that the injected
 * provider returns at the moment of each call. Each method gets a fresh connection from the
 * factory, opens it and disposes it before returning. Reads and deletes use fixed SQL filtered by
 * firma_id. Inserts and updates ask the shared SqlAutoCommandBuilder for a SQL plan and fill its
 * parameters from the model and a context built by GetCtx. That context also needs a user id.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlTextBausteineRepository : ITextBausteineRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder instance serves every insert and update this repository runs.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlTextBausteineRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Only add and update call this, so reads and deletes still work when no user id is set. A
        /// null id or Guid.Empty throws before any connection is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<ObservableCollection<DokumentBausteinModel>> GetTextBausteineAsync()
        {
            var list = new List<DokumentBausteinModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // ORDER BY Id DESC: Neueste zuerst
            const string sql = @"
SELECT *
FROM dbo.TextBausteine
WHERE firma_id = @firma_id
ORDER BY Id DESC;
";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // The provider is called again here rather than cached, so a changed firma is picked
            // up on the next call.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<DokumentBausteinModel>(r));

            // If the firma has no rows, this returns an empty collection, not null.
            return new ObservableCollection<DokumentBausteinModel>(list);
        }

        public async Task<DokumentBausteinModel> GetByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT TOP 1 *
FROM dbo.TextBausteine
WHERE Id = @id AND firma_id = @firma_id;
";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<DokumentBausteinModel>(r);

            // Null also comes back when the id exists but belongs to another firma, because of the
            // firma_id filter.
            return null;
        }

        public async Task<DokumentBausteinModel> AddTextBausteinAsync(DokumentBausteinModel text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));

            var ctx = GetCtx();
            // Any FirmaID or User_Id the caller set is overwritten, so inserted rows always carry
            // the current context.
            text.FirmaID = ctx.firma_id;
            text.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<DokumentBausteinModel>(con, "TextBausteine");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, text, ctx);

            var scalar = await cmd.ExecuteScalarAsync();
            // The new key is taken from the plan's scalar result. For example, a scalar of 42 sets
            // ID to 42. A null or non-integer result leaves ID as it was.
            if (scalar != null && int.TryParse(scalar.ToString(), out int newId))
                text.ID = newId;

            return text;
        }

        public async Task<DokumentBausteinModel> UpdateTextBausteinAsync(DokumentBausteinModel item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            var ctx = GetCtx();
            // The firma is forced to the context, but an existing User_Id is kept and only
            // Guid.Empty is replaced.
            item.FirmaID = ctx.firma_id;

            // bewusst: wenn item.User_Id leer -> ctx.UserId
            if (item.User_Id == Guid.Empty)
                item.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // PRIMARY KEY: id, TENANT: firma_id
            var plan = await _builder.BuildUpdateAsync<DokumentBausteinModel>(con, "TextBausteine", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx, idValue: item.ID);

            // The affected row count is ignored, so updating a missing row still returns the item
            // without any error.
            await cmd.ExecuteNonQueryAsync();
            return item;
        }

        public async Task DeleteTextBausteinAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
DELETE FROM dbo.TextBausteine
WHERE Id = @id AND firma_id = @firma_id;
";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // Deleting an id that doesn't exist for this firma silently affects zero rows.
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
