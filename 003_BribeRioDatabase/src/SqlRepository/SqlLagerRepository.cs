/*
 * Reads and writes stock levels (lagerbestaende), storage locations (lagerorte) and stock
 * movements (lagerbewegungen) in SQL Server. Each method takes a fresh connection from the
 * factory, runs one command, maps each row with SqlModelMapper.Map and disposes everything before
 * returning. Most methods call GetCtx first, which fixes the firm filter and requires a logged-in
 * user. Overloads that take firma_id as a parameter skip GetCtx, so they need no user. Inserts and
 * updates run SQL produced by SqlAutoCommandBuilder plans: the insert returns the new id as a
 * scalar, and the update is keyed by id and firma_id.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database;
using BribeRio.Database.Lager;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository, IEbayLagerRepository, IInventurMobileZaehlRepository, ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository, IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository, ILagerRepositoryMitFaehigkeiten
    {
        /// <summary>
        /// Invoked once per method call, and each returned connection is opened and disposed inside
        /// that method, so the factory must hand out a new, unopened connection every time.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every GetCtx call rather than cached, so a firm switch in the application takes
        /// effect on the next repository call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// A null or Guid.Empty result makes GetCtx throw, which blocks every method that builds a
        /// context.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Several queries below write the table names literally instead of using these constants
        /// (for example the lagerbestaende queries and insert plan), so renaming a table means
        /// changing both places.
        /// </summary>
        private const string TblBestand = "lagerbestaende";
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
        /// One builder instance serves all calls; each plan is built against the already opened
        /// connection of the calling method.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Only null delegates are rejected here; the delegates themselves are not invoked, so a
        /// missing login only surfaces at the first call that needs GetCtx.
        /// </summary>
        public SqlLagerRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Called before any connection is opened, so a missing user fails fast without a database
        /// round trip.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var user = _userIdProvider();

            // Guid.Empty is treated like null, so a default-initialised user id counts as not
            // logged in.
            if (user == null || user == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, user.Value);
        }

        /// <summary>
        /// Returns every stock row of the current firm, sorted by product and then by location;
        /// with no rows the result is an empty collection, not null.
        /// </summary>
        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestandAsync()
        {
            var ctx = GetCtx();
            var list = new List<Lagerbestand>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.[lagerbestaende]
WHERE firma_id = @firma_id
ORDER BY produkt_id, lagerort_id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbestand>(r));

            return new ObservableCollection<Lagerbestand>(list);
        }

        /// <summary>
        /// The firm comes from the argument instead of GetCtx, so this works without a logged-in
        /// user. With no ORDER BY, if several rows share product and location, TOP 1 returns
        /// whichever row the server yields first.
        /// </summary>
        public async Task<Lagerbestand?> TryGetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerbestaende]
WHERE firma_id=@firma_id AND produkt_id=@pid AND lagerort_id=@loid;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@pid", produktId);
            cmd.Parameters.AddWithValue("@loid", lagerOrtId);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lagerbestand>(r);

            return null;
        }

        /// <summary>Exakte Position (Produkt + Lagerfach); wirft wenn nicht vorhanden.</summary>
        public async Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId)
        {
            // Reuses the Try variant and turns its null into an exception carrying all three keys.
            var hit = await TryGetLagerbestandAsync(firma_id, produktId, lagerOrtId);
            if (hit == null)
                throw new InvalidOperationException($"Lagerbestand nicht gefunden (firma_id={firma_id}, ProduktId={produktId}, LagerOrtId={lagerOrtId}).");

            return hit;
        }

        /// <summary>Legacy: ein Bestand pro Produkt (aktuellster Stand, falls mehrere Zeilen existieren).</summary>
        public async Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId)
        {
            // Takes the newest row of the product across all locations by letztes_update. Example:
            // rows at location 1 updated at 10:00 and location 2 at 11:00 give the location 2 row.
            // No row throws instead of returning null.
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerbestaende]
WHERE firma_id=@firma_id AND produkt_id=@pid
ORDER BY letztes_update DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@pid", produktId);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Lagerbestand>(r);

            throw new InvalidOperationException($"Lagerbestand nicht gefunden (firma_id={firma_id}, produkt_id={produktId}).");
        }

        public async Task<Lagerbestand> InsertLagerbestandAsync(Lagerbestand item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            var ctx = GetCtx();
            // The caller's FirmaId is always overwritten with the context firm, so an item cannot
            // be inserted into another firm.
            item.FirmaId = ctx.firma_id;
            // TrySet only sets UserId if the model has such a property; models without it are left
            // unchanged.
            SqlModelMapper.TrySet(item, "UserId", ctx.UserId);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The table name is passed literally here, not via TblBestand.
            var plan = await _builder.BuildInsertAsync<Lagerbestand>(con, "lagerbestaende");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx);

            // The insert plan's SQL yields the new key as a single scalar, which is written back
            // into the item below.
            var idObj = await cmd.ExecuteScalarAsync();

            // robuste Id-Zuordnung (Id oder ID)
            if (!SqlModelMapper.TrySet(item, "Id", Convert.ToInt32(idObj)))
                SqlModelMapper.TrySet(item, "ID", Convert.ToInt32(idObj));

            return item;
        }

        public async Task<Lagerbestand> UpdateLagerbestandAsync(Lagerbestand item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            var ctx = GetCtx();
            item.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(item, "UserId", ctx.UserId);

            // Id/ID robust lesen
            var idObj = SqlModelMapper.GetValue(item, "Id") ?? SqlModelMapper.GetValue(item, "ID");
            // Missing or null Id and ID both end up as 0, which the next check rejects.
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);

            if (id <= 0) throw new InvalidOperationException("Lagerbestand hat keine gültige Id/ID für Update.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The WHERE clause uses id and firma_id; since FirmaId was just forced to the context
            // firm, rows of other firms are never touched.
            var plan = await _builder.BuildUpdateAsync<Lagerbestand>(con, "lagerbestaende", "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, item, ctx, id);

            // The affected row count is ignored, so updating an id that no longer exists returns
            // the item without error.
            await cmd.ExecuteNonQueryAsync();
            return item;
        }

        public async Task<ObservableCollection<LagerOrt>> GetLagerorte()
        {
            var ctx = GetCtx();
            var list = new List<LagerOrt>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Locations are returned sorted by Name; an empty firm gives an empty collection.
            cmd.CommandText = @"
SELECT *
FROM dbo.[lagerorte]
WHERE firma_id = @firma_id
ORDER BY Name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerOrt>(r));

            return new ObservableCollection<LagerOrt>(list);
        }

        public async Task<LagerOrt> InsertLagerort(LagerOrt ort)
        {
            if (ort == null) throw new ArgumentNullException(nameof(ort));

            var ctx = GetCtx();
            // Same firm override and optional UserId as for stock inserts.
            ort.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(ort, "UserId", ctx.UserId);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<LagerOrt>(con, TblOrt);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, ort, ctx);

            var idObj = await cmd.ExecuteScalarAsync();
            // Only the Id property is set here; unlike the stock insert there is no fallback to
            // ID.
            SqlModelMapper.TrySet(ort, "Id", Convert.ToInt32(idObj));

            return ort;
        }

        public async Task<LagerOrt> UpdateLagerort(LagerOrt ort)
        {
            if (ort == null) throw new ArgumentNullException(nameof(ort));

            var ctx = GetCtx();
            ort.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(ort, "UserId", ctx.UserId);

            // Id/ID robust lesen
            var idObj = SqlModelMapper.GetValue(ort, "Id") ?? SqlModelMapper.GetValue(ort, "ID");
            // Same Id/ID lookup as the stock update; a missing or non-positive id throws before
            // any connection is opened.
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);

            if (id <= 0) throw new InvalidOperationException("LagerOrt hat keine gültige Id/ID.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<LagerOrt>(con, TblOrt, "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, ort, ctx, id);

            await cmd.ExecuteNonQueryAsync();
            return ort;
        }

        public async Task DeleteLagerort(int id)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The firm filter means an id of another firm deletes nothing; a missing id also
            // completes silently.
            cmd.CommandText = @"
DELETE FROM dbo.[lagerorte]
WHERE Id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<Lagerbewegung> AddBewegungAsync(Lagerbewegung bev)
        {
            if (bev == null) throw new ArgumentNullException(nameof(bev));

            var ctx = GetCtx();
            bev.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(bev, "UserId", ctx.UserId);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Lagerbewegung>(con, TblBewegung);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, bev, ctx);

            var idObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(bev, "Id", Convert.ToInt32(idObj));

            return bev;
        }

        public async Task DeleteBewegungAsync(int id)
        {
            // Non-positive ids return before GetCtx, so no user check and no connection happen for
            // them.
            if (id <= 0) return;

            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[lagerbewegungen]
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(int limit)
        {
            var ctx = GetCtx();
            // GetCtx runs before the limit check; a limit of 0 or less becomes 100.
            if (limit <= 0) limit = 100;

            var list = new List<Lagerbewegung>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // TOP takes the limit as a parameter, and rows are sorted newest first by Datum.
            cmd.CommandText = @"
                                SELECT TOP (@limit) *
                                FROM dbo.[lagerbewegungen]
                                WHERE firma_id=@firma_id
                                ORDER BY Datum DESC;";
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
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
            // Removes every location row of the product for the firm, regardless of stock or
            // reservation amounts.
            cmd.CommandText = @"
                            DELETE FROM dbo.[lagerbestaende]
                            WHERE firma_id = @firma_id AND produkt_id = @pid;";
            cmd.Parameters.Add(new SqlParameter("@firma_id", System.Data.SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@pid", System.Data.SqlDbType.Int) { Value = produktID });

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Einzelne Fachposition löschen (Lagerbestand.Id); Bestand und Reservierung müssen 0 sein.</summary>
        public async Task DeleteLagerbestandByIdAsync(int lagerbestandId)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The delete only succeeds when both bestand_menge and reserviert_menge are 0. If
            // nothing was deleted but the row still exists, it was not empty and error 52556 is
            // raised. A missing id raises nothing. Example: a row with bestand_menge 3 stays in
            // place and the call fails.
            cmd.CommandText = @"
                            DELETE FROM dbo.[lagerbestaende]
                            WHERE firma_id = @firma_id AND id = @id
                              AND bestand_menge = 0 AND reserviert_menge = 0;
                            IF @@ROWCOUNT = 0 AND EXISTS (
                                SELECT 1 FROM dbo.[lagerbestaende] WHERE firma_id = @firma_id AND id = @id)
                                THROW 52556, N'Die Lagerposition ist nicht mehr leer. Bitte den Bestand neu laden.', 1;";
            cmd.Parameters.Add(new SqlParameter("@firma_id", System.Data.SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int) { Value = lagerbestandId });

            try
            {
                await cmd.ExecuteNonQueryAsync();
            }
            catch (SqlException ex) when (ex.Number == 52556)
            {
                // Only error 52556 is translated, keeping the server message; every other
                // SqlException propagates unchanged.
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        public async Task<Lagerbestand?> TryGetLagerbestandByIdAsync(int lagerbestandId)
        {
            // Unlike TryGetLagerbestandAsync, the firm comes from the context, so a user must be
            // logged in; an unknown id returns null.
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerbestaende]
WHERE firma_id=@firma_id AND id=@id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@id", lagerbestandId);
            await using var r = await cmd.ExecuteReaderAsync();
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
            // Both bounds are inclusive and compared with the time of day, so a bisDate at
            // midnight excludes later entries on that day.
            cmd.CommandText = @"
                                SELECT *
                                FROM dbo.[lagerbewegungen]
                                WHERE firma_id=@firma_id AND Datum >= @fromdate AND Datum <= @bisdate
                                ORDER BY Datum DESC;";
            cmd.Parameters.AddWithValue("@fromdate", fromdate);
            cmd.Parameters.AddWithValue("@bisdate", bisDate);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbewegung>(r));

            return list;
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenByProduktIdAsync(int firmaId, int produktId, int limit = 50)
        {
            // Non-positive keys return an empty list without opening a connection. No GetCtx is
            // called, so the caller's firm is used and no user is required.
            if (firmaId <= 0 || produktId <= 0)
                return new List<Lagerbewegung>();

            var list = new List<Lagerbewegung>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Sorted by id descending, so the most recently inserted movements come first
            // regardless of their Datum.
            cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[lagerbewegungen]
WHERE firma_id = @firma_id AND produkt_id = @produkt_id
ORDER BY id DESC;";
            // The limit is passed as given, not normalised like the other overload; a limit of 0
            // yields an empty list.
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@produkt_id", produktId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Lagerbewegung>(r));

            return list;
        }
    }
}
