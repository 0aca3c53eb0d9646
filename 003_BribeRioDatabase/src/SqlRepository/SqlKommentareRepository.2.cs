/*
 * Reads, inserts, updates and deletes rows of dbo.Kommentare, tying each read and write to the
 * company id from the firma provider. Each method opens its own connection from the factory and
 * disposes it on return, so no connection is shared between calls. Reads map each row through
 * SqlModelMapper into KommentarModel, and list reads return the highest Id first. Inserts and
 * updates first pass through GetCtx, which requires a user id, then take their SQL and parameter
 * filling from the shared SqlAutoCommandBuilder.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlKommentareRepository : IKommentareRepository
    {
        /// <summary>
        /// The providers are invoked on each operation, so the company and user are read at call
        /// time, not when the repository is built.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlKommentareRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Only the insert and update paths call this. An unset user id, whether null or
        /// Guid.Empty, fails here before any connection is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma = _firmaIdProvider();
            var user = _userIdProvider();
            if (user is null || user == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma, user.Value);
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareAsync()
        {
            var list = new List<KommentarModel>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT *
FROM dbo.Kommentare
WHERE firma_id = @firma_id
ORDER BY Id DESC;
";

            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // The provider is called directly rather than through GetCtx, so reads still work when
            // no user id is set.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var kv = SqlModelMapper.Map<KommentarModel>(r);
                list.Add(kv);
            }

            // If no rows match, the result is an empty collection, not null.
            return new ObservableCollection<KommentarModel>(list);
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareByObjektAsync(int objektId, string modul)
        {
            var list = new List<KommentarModel>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT *
FROM dbo.Kommentare
WHERE firma_id = @firma_id
  AND ObjektID = @objektId
  AND Modul = @modul
ORDER BY Id DESC;
";

            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@objektId", objektId);
            // A null modul is sent as DBNull. Under default ANSI_NULLS, Modul = NULL never
            // matches, so a null modul returns an empty list.
            cmd.Parameters.AddWithValue("@modul", (object)modul ?? DBNull.Value);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var kv = SqlModelMapper.Map<KommentarModel>(r);
                list.Add(kv);
            }

            return new ObservableCollection<KommentarModel>(list);
        }

        public async Task<KommentarModel?> GetByIdAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT TOP 1 *
FROM dbo.Kommentare
WHERE Id = @id AND firma_id = @firma_id;
";

            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            // The method returns null for a missing id. It also returns null for an id that
            // belongs to another company, since firma_id is part of the filter.
            if (!await r.ReadAsync())
                return null;

            return SqlModelMapper.Map<KommentarModel>(r);
        }

        public async Task<KommentarModel> AddKommentarAsync(KommentarModel kommentar)
        {
            if (kommentar is null) throw new ArgumentNullException(nameof(kommentar));

            var ctx = GetCtx();
            // The company is always overwritten with the current one. The user id is kept unless
            // it is Guid.Empty. For example, a model carrying another user's Guid keeps that Guid,
            // while an empty one receives the context user.
            kommentar.FirmaID = ctx.firma_id;
            if (kommentar.UserID == Guid.Empty) kommentar.UserID = ctx.UserId;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<KommentarModel>(con, "Kommentare", null);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kommentar, ctx);

            // The scalar is parsed via its string form. A scalar of 42 sets ID to 42, while a null
            // or non-numeric result leaves ID unchanged.
            var idObj = await cmd.ExecuteScalarAsync();
            if (idObj != null && int.TryParse(idObj.ToString(), out int newId))
                kommentar.ID = newId;

            return kommentar;
        }

        public async Task<KommentarModel> UpdateKommentarAsync(KommentarModel kommentar)
        {
            if (kommentar is null) throw new ArgumentNullException(nameof(kommentar));

            var ctx = GetCtx();
            kommentar.FirmaID = ctx.firma_id;
            if (kommentar.UserID == Guid.Empty) kommentar.UserID = ctx.UserId;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The columns named here are id and firma_id, and kommentar.ID is supplied to
            // FillParams as the key value.
            var plan = await _builder.BuildUpdateAsync<KommentarModel>(con, "Kommentare", "id", "firma_id", null);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kommentar, ctx, kommentar.ID);

            // The affected-row count is ignored, so the model is returned even if no row matched.
            await cmd.ExecuteNonQueryAsync();
            return kommentar;
        }

        public async Task DeleteKommentarAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
DELETE FROM dbo.Kommentare
WHERE Id = @id AND firma_id = @firma_id;
";

            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // An unknown id, or one from another company, deletes nothing and raises no error.
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
