/*
 * Stores and reads inventory stock rows, storage locations and stock movements in SQL Server
 * tables. Every public method opens its own connection from the factory, runs a single command and
 * maps each result row through SqlModelMapper.Map. Most methods first call GetCtx, which reads
 * tenant and user from the providers and throws when no user is set. Reads filter by the tenant id
 * from that context, and writes overwrite FirmaId and UserId on the model before the insert or
 * update SQL is built by SqlAutoCommandBuilder. A few lookups take the tenant id as an argument
 * and skip GetCtx, so they also work without a logged-in user.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SqlLagerRepository - Local-SQL API auf SQLAutoCommand-Basis.
    /// - Multi-Tenant/RLS-Local: firma_id + user_id werden strikt aus dem SqlRepoContext erzwungen
    /// - Model-API: int produktId, int lagerOrtId (Name-kompatibel)
    /// </summary>
    public sealed partial class SqlLagerRepository : ILagerRepository
    {
        /// <summary>
        /// Every method wraps the connection it gets in a using declaration and disposes it, so
        /// each call of this factory has to return a new, unopened connection rather than a shared
        /// one.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// The providers are called again on every GetCtx call, so a tenant or user change after
        /// login takes effect on the next repository call without building a new repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        // ✅ Exakte Tabellennamen (DB-LowerCase)
        private const string TblBestand = "lagerbestaende";
        /// <summary>
        /// Table names are put into the SQL text inside brackets rather than passed as parameters,
        /// because SQL Server cannot take identifiers as parameters; they must stay compile-time
        /// constants.
        /// </summary>
        private const string TblOrt = "lagerorte";
        private const string TblBewegung = "lagerbewegungen";
        private const string TblQrCode = "lagerplatz_qrcodes";
        private const string TblHistorie = "lagerplatz_historie";
        private const string TblFavorit = "lagerplatz_favoriten";
        private const string TblInventur = "lagerplatz_inventuren";
        private const string TblInventurPos = "inventur_positionen";
        private const string TblKampagne = "inventur_kampagnen";
        private const string TblKampagnePlatz = "inventur_kampagne_plaetze";
        private const string TblKampagneSitzung = "inventur_kampagne_sitzungen";
        private const string TblKampagnePerson = "inventur_kampagne_personen";
        private const string TblKampagneProtokoll = "inventur_kampagne_protokoll";

        /// <summary>
        /// Null delegates are rejected here, so a wiring mistake surfaces when the repository is
        /// constructed instead of at the first query.
        /// </summary>
        public SqlLagerRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// One builder instance serves all calls; insert and update plans are requested per call
        /// and receive the already opened connection, so OpenAsync must come before
        /// BuildInsertAsync or BuildUpdateAsync.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// The tenant id is taken as the provider returns it, with no range check, while the user
        /// id must be present and non-empty; otherwise InvalidOperationException is thrown before
        /// any connection is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma = _firmaIdProvider();
            var uid = _userIdProvider();

            if (!uid.HasValue || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma, uid.Value);
        }

        // ==========================================================
        // ✅ Lagerbestand
        // ==========================================================

        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestandAsync()
        {
            // Only firma_id from the context is used in this query, but the call still fails when
            // no user is set.
            var ctx = GetCtx();
            var list = new List<Lagerbestand>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Sorting by product and then location gives callers a stable order across calls.
            cmd.CommandText = $@"
SELECT *
FROM dbo.[{TblBestand}]
WHERE firma_id = @firma_id
ORDER BY produkt_id, lagerort_id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbestand>(r));

            // The rows are read fully into a list first, and a new ObservableCollection is built
            // from it, so callers get a fresh collection on each call.
            return new ObservableCollection<Lagerbestand>(list);
        }

        /// <summary>
        /// The tenant id comes from the caller and GetCtx is not called, so this lookup needs no
        /// logged-in user and is not limited to the context tenant; it returns null when no row
        /// matches.
        /// </summary>
        public async Task<Lagerbestand?> TryGetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT TOP 1 *
FROM dbo.[{TblBestand}]
WHERE firma_id=@firma_id AND produkt_id=@pid AND lagerort_id=@loid;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@pid", produktId);
            cmd.Parameters.AddWithValue("@loid", lagerOrtId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lagerbestand>(r);

            return null;
        }

        public async Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId)
        {
            // Throwing wrapper over the Try variant, for callers that treat a missing stock row as
            // an error.
            var bestand = await TryGetLagerbestandAsync(firma_id, produktId, lagerOrtId);
            if (bestand == null)
                throw new InvalidOperationException($"Lagerbestand nicht gefunden (firma_id={firma_id}, ProduktId={produktId}, LagerOrtId={lagerOrtId}).");

            return bestand;
        }

        /// <summary>
        /// Neueste DB-Zeile des Produkts via letztes_update.
        /// </summary>
        public async Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // When the product has rows in several locations, the row with the latest
            // letztes_update wins; for example, a row for location 3 updated today is returned
            // before a row for location 7 updated last week, and no row at all throws.
            cmd.CommandText = $@"
SELECT TOP 1 *
FROM dbo.[{TblBestand}]
WHERE firma_id=@firma_id AND produkt_id=@pid
ORDER BY letztes_update DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@pid", produktId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lagerbestand>(r);

            throw new InvalidOperationException($"Lagerbestand nicht gefunden (firma_id={firma_id}, produkt_id={produktId}).");
        }

        public async Task<Lagerbestand> InsertLagerbestandAsync(Lagerbestand item)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));
            var ctx = GetCtx();

            // enforcement
            item.FirmaId = ctx.firma_id;
            // TrySet is used because the model may not have a UserId property; its boolean result
            // says whether the property was found and set.
            SqlModelMapper.TrySet(item, "UserId", ctx.UserId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Lagerbestand>(con, TblBestand);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // The context is passed as well, so the plan can fill tenant and user parameters from
            // it.
            plan.FillParams(cmd, item, ctx);

            // The plan SQL is expected to return the new key as the first column of the first row;
            // a null result converts to 0 in Convert.ToInt32.
            var newId = await cmd.ExecuteScalarAsync();

            // Model: Id / ID
            if (!SqlModelMapper.TrySet(item, "Id", Convert.ToInt32(newId)))
                SqlModelMapper.TrySet(item, "ID", Convert.ToInt32(newId));

            return item;
        }

        public async Task<Lagerbestand> UpdateLagerbestandAsync(Lagerbestand item)
        {
            if (item is null) throw new ArgumentNullException(nameof(item));
            var ctx = GetCtx();

            item.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(item, "UserId", ctx.UserId);

            // Id lesen (Id/ID)
            var idObj = SqlModelMapper.GetValue(item, "Id") ?? SqlModelMapper.GetValue(item, "ID");
            // The key is read from Id or else ID; a missing value becomes 0, which fails the check
            // below, for example on an item that was never inserted.
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);
            if (id <= 0) throw new InvalidOperationException("Lagerbestand hat keine gültige Id/ID für Update.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The key value is resolved here and passed separately to FillParams, because it may
            // have come from either property name.
            var plan = await _builder.BuildUpdateAsync<Lagerbestand>(con, TblBestand, "id", "firma_id"); // id=id, firma_id=firma_id

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, item, ctx, id);

            // The affected row count is not checked, so the item is returned even when no row
            // matched id and tenant.
            await cmd.ExecuteNonQueryAsync();
            return item;
        }

        // ==========================================================
        // ✅ Lagerort
        // ==========================================================

        public async Task<ObservableCollection<LagerOrt>> GetLagerorte()
        {
            // Locations are returned in Name order, filtered to the context tenant.
            var ctx = GetCtx();
            var list = new List<LagerOrt>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT *
FROM dbo.[{TblOrt}]
WHERE firma_id = @firma_id
ORDER BY Name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerOrt>(r));

            return new ObservableCollection<LagerOrt>(list);
        }

        public async Task<LagerOrt> InsertLagerort(LagerOrt ort)
        {
            if (ort is null) throw new ArgumentNullException(nameof(ort));
            var ctx = GetCtx();

            ort.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(ort, "UserId", ctx.UserId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<LagerOrt>(con, TblOrt);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, ort, ctx);

            var newId = await cmd.ExecuteScalarAsync();
            // Unlike the stock insert, only the Id property is tried here, so a model with just ID
            // does not receive the new key.
            SqlModelMapper.TrySet(ort, "Id", Convert.ToInt32(newId));

            return ort;
        }

        public async Task<LagerOrt> UpdateLagerort(LagerOrt ort)
        {
            if (ort is null) throw new ArgumentNullException(nameof(ort));
            var ctx = GetCtx();

            ort.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(ort, "UserId", ctx.UserId);

            // Same Id/ID resolution as for stock rows; a key of 0 or below throws before any
            // database access.
            var idObj = SqlModelMapper.GetValue(ort, "Id") ?? SqlModelMapper.GetValue(ort, "ID");
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);
            if (id <= 0) throw new InvalidOperationException("LagerOrt hat keine gültige Id/ID.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<LagerOrt>(con, TblOrt, "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, ort, ctx, id);

            await cmd.ExecuteNonQueryAsync();
            return ort;
        }

        public async Task DeleteLagerort(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // A location of another tenant or an unknown id matches no row, and the call finishes
            // without error.
            cmd.CommandText = $@"
DELETE FROM dbo.[{TblOrt}]
WHERE Id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        // ==========================================================
        // ✅ Bewegung
        // ==========================================================

        public async Task<Lagerbewegung> AddBewegungAsync(Lagerbewegung bev)
        {
            if (bev is null) throw new ArgumentNullException(nameof(bev));
            var ctx = GetCtx();

            bev.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(bev, "UserId", ctx.UserId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Lagerbewegung>(con, TblBewegung);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, bev, ctx);

            var newId = await cmd.ExecuteScalarAsync();
            // Only the Id property receives the new key here.
            SqlModelMapper.TrySet(bev, "Id", Convert.ToInt32(newId));

            return bev;
        }

        public async Task DeleteBewegungAsync(int id)
        {
            // Non-positive ids return at once, before GetCtx, so this case succeeds even without a
            // logged-in user.
            if (id <= 0) return;
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
DELETE FROM dbo.[{TblBewegung}]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(int limit)
        {
            var ctx = GetCtx();
            // A limit of 0 or below becomes 100, so for example GetLagerbewegungenAsync(0) returns
            // the 100 newest movements.
            if (limit <= 0) limit = 100;

            var list = new List<Lagerbewegung>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // TOP takes the limit as a parameter, which SQL Server allows only when the expression
            // is in parentheses.
            cmd.CommandText = $@"
                                SELECT TOP (@limit) *
                                FROM dbo.[{TblBewegung}]
                                WHERE firma_id=@firma_id
                                ORDER BY Datum DESC;";
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbewegung>(r));

            return list;
        }

        public async Task DeleteLagerbestandAsync(int produktID)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Deletes every stock row of the product in the context tenant, across all storage
            // locations, not one single location.
            cmd.CommandText = @"
                            DELETE FROM dbo.[lagerbestaende]
                            WHERE firma_id = @firma_id AND produkt_id = @pid;";
            // The parameters are given an explicit Int type instead of being inferred from the
            // value by AddWithValue.
            cmd.Parameters.Add(new SqlParameter("@firma_id", System.Data.SqlDbType.Int)
            {
                Value = ctx.firma_id
            });
            cmd.Parameters.Add(new SqlParameter("@pid", System.Data.SqlDbType.Int)
            {
                Value = produktID
            });

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteLagerbestandByIdAsync(int lagerbestandId)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Removes at most the one row with this key, and only when it belongs to the context
            // tenant.
            cmd.CommandText = @"
                            DELETE FROM dbo.[lagerbestaende]
                            WHERE firma_id = @firma_id AND id = @id;";
            cmd.Parameters.Add(new SqlParameter("@firma_id", System.Data.SqlDbType.Int)
            {
                Value = ctx.firma_id
            });
            cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int)
            {
                Value = lagerbestandId
            });

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<Lagerbestand?> TryGetLagerbestandByIdAsync(int lagerbestandId)
        {
            // Unlike the three-argument lookup, the tenant here comes from the context, so a key
            // from another tenant returns null.
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT TOP 1 *
FROM dbo.[{TblBestand}]
WHERE firma_id=@firma_id AND id=@id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@id", lagerbestandId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lagerbestand>(r);

            return null;
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(DateTime fromdate, DateTime bisDate)
        {
            var ctx = GetCtx();

            var list = new List<Lagerbewegung>();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Both bounds are inclusive; a bisDate at midnight leaves out movements later on that
            // day, since Datum is compared with the full time value.
            cmd.CommandText = $@"
                                SELECT *
                                FROM dbo.[{TblBewegung}]
                                WHERE firma_id=@firma_id AND Datum >= @fromdate AND Datum <= @bisdate
                                ORDER BY Datum DESC;";
            cmd.Parameters.AddWithValue("@fromdate", fromdate);
            cmd.Parameters.AddWithValue("@bisdate", bisDate);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbewegung>(r));

            return list;
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenByProduktIdAsync(int firmaId, int produktId, int limit = 50)
        {
            // Non-positive ids return an empty list without opening a connection; the tenant comes
            // from the caller, and GetCtx is not called.
            if (firmaId <= 0 || produktId <= 0) return new List<Lagerbewegung>();

            var list = new List<Lagerbewegung>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT TOP (@limit) *
FROM dbo.[{TblBewegung}]
WHERE firma_id = @firma_id AND produkt_id = @produkt_id
ORDER BY Datum DESC;";
            // The limit is passed unchanged, unlike the other limit overload, which maps values of
            // 0 or below to 100.
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@produkt_id", produktId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbewegung>(r));

            return list;
        }
    }
}
