/*
 * Stores and reads comment rows in dbo.Kommentare, always limited to the firm id returned by the
 * firm provider delegate at call time. Each method gets a new connection from the factory, opens
 * it and disposes it before returning. Reads and deletes use fixed SQL, and each read row is
 * turned into a KommentarModel by SqlModelMapper. Inserts and updates get their SQL and parameter
 * filling from SqlAutoCommandBuilder. They also need a non-empty user id from GetCtx, while reads
 * and deletes need only the firm id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlKommentareRepository : IKommentareRepository
    {
        /// <summary>
        /// Called once per method call, and the repository disposes each connection it returns, so
        /// the factory must hand out a new connection every time.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// The providers are read again on every call rather than stored once, so a change of firm
        /// or user applies to the next query.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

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
        /// Used only by the add and update methods, so a missing user id stops a write before any
        /// connection is opened. Reads do not go through this check.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            Guid? userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareAsync()
        {
            var list = new List<KommentarModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.Kommentare
WHERE firma_id = @firma_id
ORDER BY Id DESC;
";
            // This firm filter is the only condition, so the list holds every comment of the
            // current firm, newest Id first.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<KommentarModel>(r));
            }

            return new ObservableCollection<KommentarModel>(list);
        }

        public async Task<ObservableCollection<KommentarModel>> GetKommentareByObjektAsync(
            int objektId,
            string modul)
        {
            var list = new List<KommentarModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.Kommentare
WHERE firma_id = @firma_id
  AND ObjektID = @objektId
  AND Modul = @modul
ORDER BY Id DESC;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@objektId", objektId);
            // A null module is sent as DBNull because SqlClient does not send a parameter whose
            // value is plain null.
            cmd.Parameters.AddWithValue("@modul", (object?)modul ?? DBNull.Value);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<KommentarModel>(r));
            }

            return new ObservableCollection<KommentarModel>(list);
        }

        public async Task<IReadOnlyDictionary<int, int>> ZaehleJeObjektAsync(
            string modul, CancellationToken ct = default)
        {
            var zahlen = new Dictionary<int, int>();
            using var con = _connectionFactory();
            await con.OpenAsync(ct);
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT ObjektID, COUNT(*)
FROM dbo.Kommentare
WHERE firma_id = @firma_id
  AND Modul = @modul
GROUP BY ObjektID;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@modul", (object?)modul ?? DBNull.Value);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Rows with a NULL ObjektID are skipped. For example, three rows for object 5 and
                // one for object 8 give {5: 3, 8: 1}.
                if (!r.IsDBNull(0))
                    zahlen[Convert.ToInt32(r.GetValue(0))] =
                        Convert.ToInt32(r.GetValue(1));
            }
            return zahlen;
        }

        public async Task<KommentarModel?> GetByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The firm filter means an Id that belongs to another firm returns null, just like an
            // Id that does not exist.
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Kommentare
WHERE Id = @id AND firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                return SqlModelMapper.Map<KommentarModel>(r);
            }

            return null;
        }

        public async Task<KommentarModel> AddKommentarAsync(KommentarModel kommentar)
        {
            if (kommentar == null) throw new ArgumentNullException(nameof(kommentar));

            var ctx = GetCtx();
            // Any firm id the caller set is overwritten, so the row is always written for the
            // current firm.
            kommentar.FirmaID = ctx.firma_id;
            // A user id the caller already set is kept, and only an empty one is filled in from
            // the context.
            if (kommentar.UserID == Guid.Empty) kommentar.UserID = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The insert plan is built against the open connection before the command is created
            // from it.
            var plan = await _builder.BuildInsertAsync<KommentarModel>(con, "Kommentare");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kommentar, ctx);

            var scalar = await cmd.ExecuteScalarAsync();
            // The scalar is taken as the new key. If it is null or not an integer, kommentar.ID is
            // left as it was and no error is raised.
            if (scalar != null && int.TryParse(scalar.ToString(), out var newId))
            {
                kommentar.ID = newId;
            }

            return kommentar;
        }

        public async Task<KommentarModel> UpdateKommentarAsync(KommentarModel kommentar)
        {
            if (kommentar == null) throw new ArgumentNullException(nameof(kommentar));

            var ctx = GetCtx();
            kommentar.FirmaID = ctx.firma_id;
            if (kommentar.UserID == Guid.Empty) kommentar.UserID = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The update plan names id and firma_id as key columns, and kommentar.ID is passed to
            // FillParams as the key value.
            var plan = await _builder.BuildUpdateAsync<KommentarModel>(con, "Kommentare", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kommentar, ctx, kommentar.ID);

            // The affected row count is not checked, so an update that matches no row still
            // returns the model unchanged.
            await cmd.ExecuteNonQueryAsync();
            return kommentar;
        }

        public async Task DeleteKommentarAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.Kommentare
WHERE Id = @id AND firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // Deleting an Id that does not exist, or that belongs to another firm, affects no rows
            // and raises no error.
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
