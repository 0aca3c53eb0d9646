/*
 * Reads and writes machines, categories, maintenance tasks and object dates in SQL Server tables
 * for one firm at a time. Every public method opens its own connection from the injected factory
 * and disposes it before returning, so no connection or transaction spans calls. Reads and deletes
 * filter by the firm id fetched at call time. Inserts and most updates first build a firm-and-user
 * context through GetCtx, which fails when no user is set. Inserts and updates get their SQL and
 * parameters from the shared command builder, and result rows become models through
 * SqlModelMapper.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository : IMaschinenverwaltungRepository
    {
        /// <summary>
        /// Called once per public method, and each connection it returns is disposed by that
        /// method's using declaration.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked on every query rather than cached, so a firm change in the provider takes effect
        /// on the next call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only consulted by GetCtx and UpdateKategorieAsync, so reads and deletes work without a
        /// user id.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance serves all insert and update plans of this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        /// <summary>
        /// Each provider is stored unevaluated. Null arguments throw ArgumentNullException here, so
        /// later calls can invoke them without checks.
        /// </summary>
        public SqlMaschinenverwaltungRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Snapshots firm and user id for one write. A null or Guid.Empty user id throws
        /// InvalidOperationException before any connection is opened, while the firm id is passed
        /// through unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId is null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        /// <summary>
        /// Returns all machines of the current firm sorted by name. An empty table yields an empty
        /// collection, not null.
        /// </summary>
        public async Task<ObservableCollection<Maschine>> GetMaschinenAsync()
        {
            var list = new List<Maschine>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.MV_Maschinen WHERE firma_id = @firma_id ORDER BY maschinen_name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // The reader is disposed before the command and connection, because using declarations
            // dispose in reverse order of declaration.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Maschine>(r));

            // Rows are gathered in a List and wrapped in the ObservableCollection only once, so no
            // change notifications are raised while reading.
            return new ObservableCollection<Maschine>(list);
        }

        /// <summary>
        /// Filtering on firma_id as well means an id belonging to another firm returns null, just
        /// like an unknown id.
        /// </summary>
        public async Task<Maschine?> GetMaschineByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT TOP 1 * FROM dbo.MV_Maschinen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<Maschine>(r) : null;
        }

        /// <summary>
        /// The text must contain non-whitespace and the limit must lie in 1..100. Both checks run
        /// before a connection is opened.
        /// </summary>
        public async Task<IReadOnlyList<Maschine>> SucheMaschinenAsync(string suchtext, int limit = 20)
        {
            if (string.IsNullOrWhiteSpace(suchtext))
                throw new ArgumentException("Der Suchtext darf nicht leer sein.", nameof(suchtext));

            if (limit < 1 || limit > 100)
                throw new ArgumentOutOfRangeException(nameof(limit), "Das Limit muss zwischen 1 und 100 liegen.");

            var results = new List<Maschine>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Sorting by id after name keeps rows with equal names in a fixed order, so the TOP
            // cut is repeatable between calls.
            cmd.CommandText =
                @"SELECT TOP (@limit) *
FROM dbo.MV_Maschinen
WHERE firma_id = @firma_id
  AND
  (
      maschinen_name LIKE @suchtext
      OR interne_id LIKE @suchtext
      OR seriennummer LIKE @suchtext
  )
ORDER BY maschinen_name, id;";

            // TOP takes the limit as a parameter, which SQL Server only accepts because the SQL
            // wraps it in parentheses.
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // The trimmed text is wrapped in percent signs, so "  pump " becomes "%pump%" and
            // matches anywhere in name, internal id or serial number.
            cmd.Parameters.AddWithValue("@suchtext", $"%{suchtext.Trim()}%");

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                results.Add(SqlModelMapper.Map<Maschine>(reader));

            return results;
        }

        public async Task<Maschine> AddMaschineAsync(Maschine m)
        {
            // GetCtx runs first, so a missing user aborts the insert before any field of m is
            // changed.
            var ctx = GetCtx();

            // Fix-up (alles NOT NULL)
            m.Firma_Id = ctx.firma_id;
            m.User_Id = ctx.UserId;
            // Both timestamps come from separate DateTime.Now calls in local time, so they can
            // differ by a few ticks.
            m.ErstelltAm = DateTime.Now;
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Maschine>(con, "MV_Maschinen", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx);

            // The first value of the first row returned by the generated SQL is taken as the new
            // id. A null result would become 0 through Convert.ToInt32.
            var obj = await cmd.ExecuteScalarAsync();
            m.Id = Convert.ToInt32(obj);
            // The same instance passed in is returned, now carrying id, firm, user and timestamps.
            return m;
        }

        /// <summary>
        /// Only GeaendertAm is refreshed here. Firma_Id and User_Id keep whatever the caller's
        /// object holds.
        /// </summary>
        public async Task<Maschine> UpdateMaschineAsync(Maschine m)
        {
            var ctx = GetCtx();
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Like every update here, the plan names id and firma_id as columns, and the row's own
            // id is handed to FillParams separately.
            var plan = await _builder.BuildUpdateAsync<Maschine>(con, "MV_Maschinen", "id", "firma_id", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx, m.Id);

            // The affected row count is not read, so updating an id that matches no row completes
            // without error and still returns m.
            await cmd.ExecuteNonQueryAsync();
            return m;
        }

        /// <summary>
        /// Deleting an id that does not exist or belongs to another firm changes nothing and raises
        /// no error.
        /// </summary>
        public async Task DeleteMaschineAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "DELETE FROM dbo.MV_Maschinen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // =========================================================
        // Kategorien
        // =========================================================

        public async Task<List<MaschineKategorie>> GetKategorienAsync()
        {
            // Unlike machines, categories come back as a plain List sorted by name.
            var list = new List<MaschineKategorie>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.MV_Kategorien WHERE firma_id = @firma_id ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<MaschineKategorie>(r));

            return list;
        }

        public async Task<MaschineKategorie> AddKategorieAsync(MaschineKategorie k)
        {
            // Only firm and creation time are set, yet GetCtx still requires a user id before the
            // insert can proceed.
            var ctx = GetCtx();

            k.Firma_Id = ctx.firma_id;
            k.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<MaschineKategorie>(con, "MV_Kategorien", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, k, ctx);

            var obj = await cmd.ExecuteScalarAsync();
            k.Id = Convert.ToInt32(obj);
            return k;
        }

        public async Task<MaschineKategorie> UpdateKategorieAsync(MaschineKategorie k)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<MaschineKategorie>(con, "MV_Kategorien", "id", "firma_id", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // The context is built inline rather than through GetCtx. A missing user id therefore
            // becomes Guid.Empty instead of throwing, and GeaendertAm is not touched here.
            plan.FillParams(cmd, k, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty), k.Id);

            await cmd.ExecuteNonQueryAsync();
            return k;
        }

        public async Task DeleteKategorieAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "DELETE FROM dbo.MV_Kategorien WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // =========================================================
        // Wartungsaufgaben
        // =========================================================

        public async Task<ObservableCollection<Wartungsaufgabe>> GetWartungsaufgabenAsync()
        {
            // Sorted ascending by naechster_termin. In SQL Server, rows with a null
            // naechster_termin come before all dated ones.
            var list = new List<Wartungsaufgabe>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.MV_Wartungsaufgaben WHERE firma_id = @firma_id ORDER BY naechster_termin;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Wartungsaufgabe>(r));

            return new ObservableCollection<Wartungsaufgabe>(list);
        }

        public async Task<List<Wartungsaufgabe>> GetWartungsaufgabenByMaschineAsync(int maschineId)
        {
            // Scoped to one machine and the current firm, so a machine id from another firm yields
            // an empty list.
            var list = new List<Wartungsaufgabe>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.MV_Wartungsaufgaben WHERE firma_id = @firma_id AND maschine_id = @maschine_id ORDER BY naechster_termin;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@maschine_id", maschineId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Wartungsaufgabe>(r));

            return list;
        }

        public async Task<Wartungsaufgabe?> GetWartungsaufgabeByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT TOP 1 * FROM dbo.MV_Wartungsaufgaben WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<Wartungsaufgabe>(r) : null;
        }

        public async Task<Wartungsaufgabe> AddWartungsaufgabeAsync(Wartungsaufgabe w)
        {
            // An insert takes up to three round trips: the insert itself, a re-read, and, when
            // needed, a follow-up update.
            var ctx = GetCtx();

            w.Firma_Id = ctx.firma_id;
            w.User_Id = ctx.UserId;
            w.ErstelltAm = DateTime.Now;
            w.GeaendertAm = DateTime.Now;
            // Defaults are applied before inserting only when the caller gave no
            // LetzteDurchfuehrung.
            if (!w.LetzteDurchfuehrung.HasValue)
                w.ApplyAnlageDefaults();

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Wartungsaufgabe>(con, "MV_Wartungsaufgaben", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, w, ctx);

            var obj = await cmd.ExecuteScalarAsync();
            w.Id = Convert.ToInt32(obj);
            // Re-reading returns the row as stored, including values the database filled in. If it
            // cannot be found, the in-memory object is used instead.
            var neu = await GetWartungsaufgabeByIdAsync(w.Id) ?? w;
            // When the stored row still lacks LetzteDurchfuehrung and IstOffen reports its status
            // as not open, defaults are applied again and written back. UpdateWartungsaufgabeAsync
            // then refreshes GeaendertAm and calls GetCtx once more.
            if (!neu.LetzteDurchfuehrung.HasValue && !Wartungsaufgabe.IstOffen(neu.Status))
            {
                neu.ApplyAnlageDefaults();
                return await UpdateWartungsaufgabeAsync(neu);
            }
            return neu;
        }

        public async Task<Wartungsaufgabe> UpdateWartungsaufgabeAsync(Wartungsaufgabe w)
        {
            var ctx = GetCtx();
            // GeaendertAm is set on the caller's object before the plan is built, so the returned
            // instance carries the same timestamp that was sent.
            w.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<Wartungsaufgabe>(con, "MV_Wartungsaufgaben", "id", "firma_id", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, w, ctx, w.Id);

            await cmd.ExecuteNonQueryAsync();
            return w;
        }

        public async Task DeleteWartungsaufgabeAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "DELETE FROM dbo.MV_Wartungsaufgaben WHERE id = @id AND firma_id = @firma_id;";
            // As with the other deletes, the firm filter keeps this from removing another firm's
            // task.
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // =========================================================
        // ObjektTermine
        // =========================================================

        public async Task<ObservableCollection<ObjektTermin>> GetObjektTermineAsync()
        {
            var list = new List<ObjektTermin>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.MV_ObjektTermine WHERE firma_id = @firma_id ORDER BY datum;";
            // Object dates of the current firm are returned in ascending datum order.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ObjektTermin>(r));

            return new ObservableCollection<ObjektTermin>(list);
        }

        public async Task<List<ObjektTermin>> GetObjektTermineByMaschineAsync(int maschineId)
        {
            var list = new List<ObjektTermin>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.MV_ObjektTermine WHERE firma_id = @firma_id AND maschine_id = @maschine_id ORDER BY datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // Combines the firm and machine filters, so results never mix firms even for a shared
            // machine id.
            cmd.Parameters.AddWithValue("@maschine_id", maschineId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ObjektTermin>(r));

            return list;
        }

        public async Task<ObjektTermin?> GetObjektTerminByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The query has no TOP 1, but only the first row the reader returns is mapped.
            cmd.CommandText =
                "SELECT * FROM dbo.MV_ObjektTermine WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<ObjektTermin>(r) : null;
        }
    }
}
