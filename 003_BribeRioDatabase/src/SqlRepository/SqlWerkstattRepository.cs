/*
 * Stores and loads workshop data in SQL Server: WS_Auftrag rows, the WS_Zeit, WS_Material,
 * WS_Fremdleistung and WS_Erloes rows tied to them by auftrag_id, and employee cost rates in
 * WS_MitarbeiterKostensatz. Every public method opens its own connection from the factory, runs
 * its commands and disposes everything, so calls share no connection or transaction. Inserts and
 * the generic updates get their SQL and parameter filling from SqlAutoCommandBuilder plans and
 * receive the firma and user pair from Ctx. Reads map each row with SqlModelMapper, and all
 * hand-written SQL filters by the current firma_id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Werkstatt;

namespace BribeRio.Database.SqlRepository
{
    public class SqlWerkstattRepository : IWerkstattRepository
    {
        /// <summary>
        /// Invoked once per call, so every operation opens a new connection instead of holding one
        /// open.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read at call time, not captured in the constructor, so a firma change between calls
        /// takes effect on the next call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance serves every insert and update made through this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlWerkstattRepository(Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        { _connectionFactory = connectionFactory; _firmaIdProvider = firmaIdProvider; _userIdProvider = userIdProvider; }

        /// <summary>
        /// Builds the firma and user pair passed to plan.FillParams. It throws before any
        /// connection opens, so an add or update without a user id touches no data.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext Ctx()
        {
            var u = _userIdProvider();

            // Guid.Empty counts as missing, just like null.
            if (!u.HasValue || u.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Context.");

            return new(_firmaIdProvider(), u.Value);
        }

        /// <summary>
        /// Returns the newest angenommen_am first. Unlike the other list reads it wraps the rows in
        /// an ObservableCollection, which is empty when the firma has no orders.
        /// </summary>
        public async Task<ObservableCollection<WerkstattAuftrag>> GetAuftraegeAsync()
        {
            var list = new List<WerkstattAuftrag>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.WS_Auftrag WHERE firma_id=@f ORDER BY angenommen_am DESC;";
            cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();

            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<WerkstattAuftrag>(r));
            return new ObservableCollection<WerkstattAuftrag>(list);
        }

        /// <summary>
        /// Returns null both when the id does not exist and when it belongs to another firma,
        /// because both conditions are in the WHERE clause.
        /// </summary>
        public async Task<WerkstattAuftrag?> GetAuftragByIdAsync(int id)
        {
            using var con = _connectionFactory(); await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.WS_Auftrag WHERE id=@id AND firma_id=@f;";
            cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<WerkstattAuftrag>(r) : null;
        }

        /// <summary>
        /// Overwrites Firma_Id, User_Id and both timestamps on the caller's object, so any values
        /// the caller set there are ignored. The same instance is returned with its new Id.
        /// </summary>
        public async Task<WerkstattAuftrag> AddAuftragAsync(WerkstattAuftrag a)
        {
            var ctx = Ctx();
            a.Firma_Id = ctx.firma_id;
            a.User_Id = ctx.UserId;
            // Erstellt_Am and Geaendert_Am come from two separate DateTime.Now reads, so they can
            // differ slightly.
            a.Erstellt_Am = DateTime.Now;
            a.Geaendert_Am = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<WerkstattAuftrag>(con, "WS_Auftrag");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, a, ctx);
            // The first column of the first result row becomes Id. Convert.ToInt32 turns a null
            // scalar into 0.
            a.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return a;
        }

        /// <summary>
        /// Only Geaendert_Am is refreshed on the object. The "id" and "firma_id" names and a.Id are
        /// handed to the builder and FillParams. The affected-row count is discarded, so an update
        /// that matches no row raises nothing here.
        /// </summary>
        public async Task<WerkstattAuftrag> UpdateAuftragAsync(WerkstattAuftrag a)
        {
            var ctx = Ctx();
            a.Geaendert_Am = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<WerkstattAuftrag>(con,
                "WS_Auftrag", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, a, ctx, a.Id);
            await cmd.ExecuteNonQueryAsync();
            return a;
        }

        /// <summary>
        /// Like the other Delete methods, this delegates to SimpleDeleteAsync, which matches on id
        /// and the current firma.
        /// </summary>
        public Task DeleteAuftragAsync(int id) => SimpleDeleteAsync("WS_Auftrag", id);

        public Task<List<WerkstattZeit>> GetZeitenAsync(int auftragId) => QueryByAuftragAsync<WerkstattZeit>("WS_Zeit", auftragId, "start_zeit DESC");

		/// <summary>
		/// Only Firma_Id is stamped here. User_Id and the timestamps are left as the caller set
		/// them, unlike in AddAuftragAsync.
		/// </summary>
		public async Task<WerkstattZeit> AddZeitAsync(WerkstattZeit z)
		{
			var ctx = Ctx();
			z.Firma_Id = ctx.firma_id;

			using var con = _connectionFactory();
			await con.OpenAsync();

			var plan = await _builder.BuildInsertAsync<WerkstattZeit>(con, "WS_Zeit");

			using var cmd = con.CreateCommand();
			cmd.CommandText = plan.Sql;
			plan.FillParams(cmd, z, ctx);
			z.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

			return z;
		}

		/// <summary>
		/// Ctx is still required, so a missing user id throws. Firma_Id is not reassigned on the
		/// object before the plan is filled.
		/// </summary>
		public async Task<WerkstattZeit> UpdateZeitAsync(WerkstattZeit z)
		{
			var ctx = Ctx();
			using var con = _connectionFactory();
			await con.OpenAsync();
			var plan = await _builder.BuildUpdateAsync<WerkstattZeit>(con, "WS_Zeit", "id", "firma_id");
			using var cmd = con.CreateCommand();
			cmd.CommandText = plan.Sql;
			plan.FillParams(cmd, z, ctx, z.Id);
			await cmd.ExecuteNonQueryAsync();
			return z;
		}

		public Task DeleteZeitAsync(int id) => SimpleDeleteAsync("WS_Zeit", id);

        /// <summary>
        /// Material rows come back with the most recently booked first.
        /// </summary>
        public Task<List<WerkstattMaterial>> GetMaterialAsync(int auftragId) => QueryByAuftragAsync<WerkstattMaterial>("WS_Material", auftragId, "gebucht_am DESC");

		public async Task<WerkstattMaterial> AddMaterialAsync(WerkstattMaterial m)
		{
			var ctx = Ctx();
			m.Firma_Id = ctx.firma_id;

			using var con = _connectionFactory();
			await con.OpenAsync();

			var plan = await _builder.BuildInsertAsync<WerkstattMaterial>(con, "WS_Material");

			using var cmd = con.CreateCommand();
			cmd.CommandText = plan.Sql;
			plan.FillParams(cmd, m, ctx);
			m.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

			return m;
		}

        public Task DeleteMaterialAsync(int id) => SimpleDeleteAsync("WS_Material", id);

        /// <summary>
        /// Fremdleistung rows come back with the newest erstellt_am first.
        /// </summary>
        public Task<List<WerkstattFremdleistung>> GetFremdleistungenAsync(int auftragId) => QueryByAuftragAsync<WerkstattFremdleistung>("WS_Fremdleistung", auftragId, "erstellt_am DESC");

		public async Task<WerkstattFremdleistung> AddFremdleistungAsync(WerkstattFremdleistung f)
		{
			var ctx = Ctx();
			f.Firma_Id = ctx.firma_id;

			using var con = _connectionFactory();
			await con.OpenAsync();

			var plan = await _builder.BuildInsertAsync<WerkstattFremdleistung>(con, "WS_Fremdleistung");

			using var cmd = con.CreateCommand();
			cmd.CommandText = plan.Sql;
			plan.FillParams(cmd, f, ctx);
			f.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

			return f;
		}

        public Task DeleteFremdleistungAsync(int id) => SimpleDeleteAsync("WS_Fremdleistung", id);

        /// <summary>
        /// Erloes rows come back with the most recently booked first.
        /// </summary>
        public Task<List<WerkstattErloes>> GetErloeseAsync(int auftragId) => QueryByAuftragAsync<WerkstattErloes>("WS_Erloes", auftragId, "gebucht_am DESC");

		public async Task<WerkstattErloes> AddErloesAsync(WerkstattErloes e)
		{
			var ctx = Ctx();
			e.Firma_Id = ctx.firma_id;

			using var con = _connectionFactory();
			await con.OpenAsync();

			var plan = await _builder.BuildInsertAsync<WerkstattErloes>(con, "WS_Erloes");

			using var cmd = con.CreateCommand();
			cmd.CommandText = plan.Sql;
			plan.FillParams(cmd, e, ctx);
			e.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

			return e;
		}

        public Task DeleteErloesAsync(int id) => SimpleDeleteAsync("WS_Erloes", id);

        /// <summary>
        /// Sorted by mitarbeiter_id, so each employee's rates are grouped together, with the newest
        /// gueltig_ab first inside each group.
        /// </summary>
        public async Task<List<MitarbeiterKostensatz>> GetKostensaetzeAsync()
        {
            var list = new List<MitarbeiterKostensatz>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.WS_MitarbeiterKostensatz WHERE firma_id=@f ORDER BY mitarbeiter_id, gueltig_ab DESC;";
            cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<MitarbeiterKostensatz>(r));
            return list;
        }

        /// <summary>
        /// Picks the rate whose gueltig_ab is the latest one not after stichtag. With rates
        /// starting on day 1 and day 10, a stichtag on day 5 yields the day-1 row. Equal dates are
        /// broken by the highest id. Returns null if no rate has started yet.
        /// </summary>
        public async Task<MitarbeiterKostensatz?> GetAktuellenKostensatzAsync(
            int mitarbeiterId, DateTime stichtag)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT TOP 1 * FROM dbo.WS_MitarbeiterKostensatz
                                                WHERE firma_id=@f AND mitarbeiter_id=@m AND gueltig_ab<=@d
                                                ORDER BY gueltig_ab DESC, id DESC;
                """;
            cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@m", mitarbeiterId);
            cmd.Parameters.AddWithValue("@d", stichtag);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync()
                ? SqlModelMapper.Map<MitarbeiterKostensatz>(r) : null;
        }

        public async Task<MitarbeiterKostensatz> AddKostensatzAsync(
            MitarbeiterKostensatz k)
        {
            // Validation runs before Ctx, so argument errors surface before a missing user id
            // does.
            ValidateKostensatz(k);

            var ctx = Ctx();
            k.Firma_Id = ctx.firma_id;
            // Truncating the time of day makes the duplicate check and the stored value both use
            // midnight. Two entries on the same day then count as the same start date.
            k.Gueltig_Ab = k.Gueltig_Ab.Date;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // THROW makes ExecuteNonQueryAsync raise a SqlException with number 51380 when the
            // employee already has a rate for that date, so the insert below never runs.
            using (var check = con.CreateCommand())
            {
                check.CommandText = """
                    IF EXISTS
                    (
                        SELECT 1 FROM dbo.WS_MitarbeiterKostensatz
                        WHERE firma_id=@f AND mitarbeiter_id=@m AND gueltig_ab=@d
                    )
                        THROW 51380,'Für Mitarbeiter und Gültigkeitsdatum existiert bereits ein Kostensatz.',1;
                    """;

                check.Parameters.AddWithValue("@f", ctx.firma_id);
                check.Parameters.AddWithValue("@m", k.Mitarbeiter_Id);
                check.Parameters.AddWithValue("@d", k.Gueltig_Ab.Date);

                await check.ExecuteNonQueryAsync();
            }

            var plan = await _builder.BuildInsertAsync<MitarbeiterKostensatz>(
                con, "WS_MitarbeiterKostensatz");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, k, ctx);
            k.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return k;
        }

        /// <summary>
        /// Uses hand-written SQL instead of a builder plan and never calls Ctx, so no user id is
        /// needed. The duplicate check, the update and the row-count check run as one batch.
        /// </summary>
        public async Task<MitarbeiterKostensatz> UpdateKostensatzAsync(
            MitarbeiterKostensatz k)
        {
            ValidateKostensatz(k, requireId: true);
            int firma = _firmaIdProvider();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                IF EXISTS
                (
                    SELECT 1
                    FROM dbo.WS_MitarbeiterKostensatz
                    WHERE firma_id=@f AND mitarbeiter_id=@m
                      AND gueltig_ab=@d AND id<>@id
                )
                    THROW 51380,'Für Mitarbeiter und Gültigkeitsdatum existiert bereits ein Kostensatz.',1;

                UPDATE dbo.WS_MitarbeiterKostensatz
                SET mitarbeiter_id=@m,gueltig_ab=@d,
                    kostensatz_stunde=@k,verrechnungssatz_stunde=@v,notiz=@n
                WHERE firma_id=@f AND id=@id;
                IF @@ROWCOUNT<>1
                    THROW 51381,'Kostensatz fehlt oder gehört zu einer anderen Firma.',1;
                """;
            cmd.Parameters.AddWithValue("@f", firma);
            cmd.Parameters.AddWithValue("@id", k.Id);
            cmd.Parameters.AddWithValue("@m", k.Mitarbeiter_Id);
            cmd.Parameters.AddWithValue("@d", k.Gueltig_Ab.Date);
            cmd.Parameters.AddWithValue("@k", k.Kostensatz_Stunde);
            cmd.Parameters.AddWithValue("@v", k.Verrechnungssatz_Stunde);
            // The note is trimmed and null becomes an empty string in the database, but the
            // returned object keeps the untrimmed note.
            cmd.Parameters.AddWithValue("@n", k.Notiz?.Trim() ?? "");
            // These fields are written back only after the batch succeeds, so the returned object
            // reflects what was stored.
            await cmd.ExecuteNonQueryAsync(); k.Firma_Id = firma; k.Gueltig_Ab = k.Gueltig_Ab.Date; return k;
        }

        public Task DeleteKostensatzAsync(int id) => SimpleDeleteAsync("WS_MitarbeiterKostensatz", id);

        /// <summary>
        /// Enforces the rules both cost-rate writes depend on: Mitarbeiter_Id must be positive,
        /// Gueltig_Ab must not be default(DateTime), and neither hourly rate may be negative,
        /// though zero is allowed. Id must be positive only when requireId is set, as it is for
        /// updates.
        /// </summary>
        private static void ValidateKostensatz(MitarbeiterKostensatz k, bool requireId = false)
        {
            ArgumentNullException.ThrowIfNull(k);

            if (requireId && k.Id <= 0) throw new ArgumentOutOfRangeException(nameof(k.Id));
            if (k.Mitarbeiter_Id <= 0) throw new ArgumentOutOfRangeException(nameof(k.Mitarbeiter_Id));
            if (k.Gueltig_Ab == default)
                throw new ArgumentException("Gültigkeitsdatum fehlt.", nameof(k));
            if (k.Kostensatz_Stunde < 0 || k.Verrechnungssatz_Stunde < 0)
                throw new ArgumentOutOfRangeException(nameof(k),
                    "Kostensätze dürfen nicht negativ sein.");
        }

		/// <summary>
		/// Holt Datensätze einer Tabelle, deren Spalte <c>auftrag_id</c> auf den übergebenen Wert zeigt.
		/// </summary>
		/// <typeparam name="T">Rückgabemodell, das <see cref="SqlModelMapper.Map{T}"/> entspricht.</typeparam>
		/// <param name="table">Tabellennamen für die WerkstattAuftrag-Relation.</param>
		/// <param name="auftragId">ID des WerkstattAuftrag.</param>
		/// <param name="orderBy">SQL-Order-Klausel.</param>
		/// <returns>Liste gemappter Einträge.</returns>
		private async Task<List<T>> QueryByAuftragAsync<T>(string table, int auftragId, string orderBy)
			where T : new()
		{
			var list = new List<T>();
			using var con = _connectionFactory();
			await con.OpenAsync();
			using var cmd = con.CreateCommand();
			cmd.CommandText = $"SELECT * FROM dbo.{table} WHERE firma_id=@f AND auftrag_id=@a ORDER BY {orderBy};";
			cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
			cmd.Parameters.AddWithValue("@a", auftragId);
			using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<T>(r));
			return list;
		}

		/// <summary>
		/// Löscht einen Datensatz anhand von <c>id</c> und <c>firma_id</c>.
		/// </summary>
		/// <param name="table">Tabellenname.</param>
		/// <param name="id">Primärschlüsselwert.</param>
		private async Task SimpleDeleteAsync(string table, int id)
        {
            // Each delete opens its own connection, like every other method here.
            using var con = _connectionFactory(); await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The table name is spliced into the SQL text, so only the literal table names passed
            // by the Delete methods are used. The firma_id condition makes an id belonging to
            // another firma delete nothing.
            cmd.CommandText = $"DELETE FROM dbo.{table} WHERE id=@id AND firma_id=@f;";
            cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
            // The affected-row count is ignored, so deleting a missing id completes without error.
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
