/*
 * Reads and writes several record sets in SQL Server tables, keeping each operation inside the
 * firm whose id the injected provider returns at call time. Each public method first resolves a
 * context of firm id and user id through GetCtx, directly or through TryGetBestandAsync, and fails
 * there when no user id is set. It then opens its own connection from the factory and disposes it
 * when done. Reads use fixed SQL filtered on firma_id and map rows through SqlModelMapper, while
 * inserts and updates ask the shared SqlAutoCommandBuilder for a plan whose SQL and parameters are
 * filled from the record and the context. Inserts read the new key back and write it into the
 * record's Id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// The only instance state is the builder and the three providers, so nothing is cached between
    /// calls and firm and user are read fresh for every operation.
    /// </summary>
    public sealed class SqlVerbrauchsRepository : IVerbrauchsRepository
    {
        /// <summary>
        /// One builder serves every insert and update, but each such call still requests its plan
        /// anew against the freshly opened connection and the table name constant.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Each operation calls this once and disposes the result via await using; the returned
        /// connection must not already be open, since OpenAsync is called on it right away.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call in GetCtx without validation; whatever int it returns becomes the
        /// firma_id filter and the FirmaId stamped onto records.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Also read per call; null or Guid.Empty makes GetCtx throw, so no operation reaches the
        /// database without a user id.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// Table names handed to the command builder for insert and update plans; the hand-written
        /// SELECT and DELETE statements spell the same names inline, so a rename must touch both
        /// places.
        /// </summary>
        private const string TblArtikel = "verbrauchsartikel";
        private const string TblBestand = "verbrauchsbestaende";
        private const string TblBewegung = "verbrauchsbewegungen";
        private const string TblKategorie = "verbrauchskategorien";
        private const string TblKostenstelle = "kostenstellen";
        private const string TblAbteilung = "abteilungen";

        /// <summary>
        /// Null providers are rejected here so that later calls can invoke them without checks.
        /// </summary>
        public SqlVerbrauchsRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the per-call context: the firm id is taken as returned, the user id must be
        /// present and non-empty, so a provider returning null or Guid.Empty raises
        /// InvalidOperationException before any connection is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();

            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        /// <summary>
        /// Returns all articles of the current firm sorted by name; with no rows the result is an
        /// empty collection, not null, because the list is filled first and wrapped only at the
        /// end.
        /// </summary>
        public async Task<ObservableCollection<VerbrauchsArtikel>> GetArtikelAsync()
        {
            var ctx = GetCtx();
            var list = new List<VerbrauchsArtikel>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The firm id is bound as a parameter rather than concatenated, and the ORDER BY fixes
            // the order the caller sees.
            cmd.CommandText = "SELECT * FROM dbo.[verbrauchsartikel] " +
                              "WHERE firma_id = @firma_id " +
                              "ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<VerbrauchsArtikel>(r));

            return new ObservableCollection<VerbrauchsArtikel>(list);
        }

        /// <summary>
        /// Mutates the passed article and returns that same instance, now carrying the firm, user,
        /// timestamps and the new Id.
        /// </summary>
        public async Task<VerbrauchsArtikel> InsertArtikelAsync(VerbrauchsArtikel artikel)
        {
            if (artikel is null) throw new ArgumentNullException(nameof(artikel));

            var ctx = GetCtx();
            // The context firm id overwrites whatever the caller put in FirmaId, so this method
            // cannot insert a record for another firm; UserId is set by property name through
            // TrySet rather than by direct assignment.
            artikel.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(artikel, "UserId", ctx.UserId);
            // Erstelldatum keeps a caller-supplied value and is only filled while still
            // default(DateTime), whereas Aenderungsdatum is set on every insert; both use UTC.
            if (artikel.Erstelldatum == default) artikel.Erstelldatum = DateTime.UtcNow;
            artikel.Aenderungsdatum = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan's SQL goes into the command and FillParams binds the record's values
            // together with the context.
            var plan = await _builder.BuildInsertAsync<VerbrauchsArtikel>(con, TblArtikel);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, artikel, ctx);

            // The scalar is taken as the new key: Convert.ToInt32 turns a null result into 0 and
            // throws InvalidCastException on DBNull, so the insert SQL must return the generated
            // id as its first column.
            var newIdObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(artikel, "Id", Convert.ToInt32(newIdObj));

            return artikel;
        }

        /// <summary>
        /// FirmaId is forced to the context firm and Aenderungsdatum refreshed, while Erstelldatum
        /// is left exactly as the caller holds it.
        /// </summary>
        public async Task<VerbrauchsArtikel> UpdateArtikelAsync(VerbrauchsArtikel artikel)
        {
            if (artikel is null) throw new ArgumentNullException(nameof(artikel));

            var ctx = GetCtx();
            artikel.FirmaId = ctx.firma_id;
            artikel.Aenderungsdatum = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan uses id and firma_id as key columns, and artikel.Id is passed to FillParams
            // as the key value.
            var plan = await _builder.BuildUpdateAsync<VerbrauchsArtikel>(con, TblArtikel, "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, artikel, ctx, artikel.Id);

            // The affected-row count is discarded: when no row matches id and firm, nothing
            // changes in the database and the record is still returned without error.
            await cmd.ExecuteNonQueryAsync();
            return artikel;
        }

        /// <summary>
        /// Deletes only when both id and firm match; an unknown id or one belonging to another firm
        /// deletes nothing and raises no error.
        /// </summary>
        public async Task DeleteArtikelAsync(int id)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.[verbrauchsartikel] WHERE Id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Ordering by article id then location id keeps all locations of one article next to each
        /// other in the result.
        /// </summary>
        public async Task<ObservableCollection<VerbrauchsBestand>> GetBestaendeAsync()
        {
            var ctx = GetCtx();
            var list = new List<VerbrauchsBestand>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.[verbrauchsbestaende] " +
                "WHERE firma_id = @firma_id " +
                "ORDER BY verbrauchsartikel_id, lagerort_id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<VerbrauchsBestand>(r));

            return new ObservableCollection<VerbrauchsBestand>(list);
        }

        /// <summary>
        /// Looks up the row for one article/location pair within the firm; TOP 1 stops at the first
        /// match and no match gives null.
        /// </summary>
        public async Task<VerbrauchsBestand?> TryGetBestandAsync(int artikelId, int lagerortId)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT TOP 1 * FROM dbo.[verbrauchsbestaende] " +
                "WHERE firma_id=@firma_id AND verbrauchsartikel_id=@aid AND lagerort_id=@lid;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@aid", artikelId);
            cmd.Parameters.AddWithValue("@lid", lagerortId);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<VerbrauchsBestand>(r);

            return null;
        }

        /// <summary>
        /// Same pattern as the article insert, except that LetztesUpdate is set to the current UTC
        /// time on every insert.
        /// </summary>
        public async Task<VerbrauchsBestand> InsertBestandAsync(VerbrauchsBestand bestand)
        {
            if (bestand is null) throw new ArgumentNullException(nameof(bestand));

            var ctx = GetCtx();
            bestand.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(bestand, "UserId", ctx.UserId);
            bestand.LetztesUpdate = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<VerbrauchsBestand>(con, TblBestand);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, bestand, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(bestand, "Id", Convert.ToInt32(newIdObj));
            return bestand;
        }

        /// <summary>
        /// LetztesUpdate is refreshed on every update; the key value passed to the plan is
        /// bestand.Id.
        /// </summary>
        public async Task<VerbrauchsBestand> UpdateBestandAsync(VerbrauchsBestand bestand)
        {
            if (bestand is null) throw new ArgumentNullException(nameof(bestand));

            var ctx = GetCtx();
            bestand.FirmaId = ctx.firma_id;
            bestand.LetztesUpdate = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<VerbrauchsBestand>(con, TblBestand, "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, bestand, ctx, bestand.Id);

            await cmd.ExecuteNonQueryAsync();
            return bestand;
        }

        /// <summary>
        /// Upsert by the pair VerbrauchsArtikelId and LagerortId, decided by a lookup followed by
        /// either UpdateBestandAsync or InsertBestandAsync, each opening its own connection.
        /// </summary>
        public async Task<VerbrauchsBestand> AddOrUpdateBestandAsync(VerbrauchsBestand bestand)
        {
            var existing = await TryGetBestandAsync(bestand.VerbrauchsArtikelId, bestand.LagerortId);
            if (existing is not null)
            {
                // Only these three quantity fields are copied onto the loaded row and they replace
                // rather than add: an existing Bestand of 10 and an argument with Bestand 5 leave
                // the row at 5, not 15; every other field of the argument is ignored.
                existing.Bestand = bestand.Bestand;
                existing.InVerwendung = bestand.InVerwendung;
                existing.OffenerWareneingang = bestand.OffenerWareneingang;
                // The returned object is the loaded row, not the argument, so the argument's Id is
                // not updated on this path.
                return await UpdateBestandAsync(existing);
            }

            // With no existing row the argument itself is inserted and receives its new Id.
            return await InsertBestandAsync(bestand);
        }

        /// <summary>
        /// Every movement is stamped with the context firm and user, overwriting any BenutzerId the
        /// caller set; Zeitstempel is filled only while still default.
        /// </summary>
        public async Task<VerbrauchsBewegung> AddBewegungAsync(VerbrauchsBewegung bewegung)
        {
            if (bewegung is null) throw new ArgumentNullException(nameof(bewegung));

            var ctx = GetCtx();
            bewegung.FirmaId = ctx.firma_id;
            bewegung.BenutzerId = ctx.UserId;

            if (bewegung.Zeitstempel == default) bewegung.Zeitstempel = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<VerbrauchsBewegung>(con, TblBewegung);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, bewegung, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            // Same key readback as the other inserts: a null scalar yields Id 0 and DBNull throws.
            SqlModelMapper.TrySet(bewegung, "Id", Convert.ToInt32(newIdObj));
            return bewegung;
        }

        /// <summary>
        /// Returns the newest movements first, at most limit rows; zero or a negative limit falls
        /// back to 100, so a call with -5 yields up to 100 rows.
        /// </summary>
        public async Task<List<VerbrauchsBewegung>> GetBewegungenAsync(int limit)
        {
            var ctx = GetCtx();
            if (limit <= 0) limit = 100;

            var list = new List<VerbrauchsBewegung>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // The parenthesised TOP lets the row count be bound as a parameter instead of
            // concatenated into the SQL.
            cmd.CommandText =
                "SELECT TOP (@limit) * FROM dbo.[verbrauchsbewegungen] " +
                "WHERE firma_id=@firma_id " +
                "ORDER BY zeitstempel DESC;";
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<VerbrauchsBewegung>(r));

            return list;
        }

        /// <summary>
        /// Both bounds are inclusive; a bis at midnight keeps only that exact instant of the day,
        /// so callers must pass the last moment they want included.
        /// </summary>
        public async Task<List<VerbrauchsBewegung>> GetBewegungenAsync(DateTime von, DateTime bis)
        {
            var ctx = GetCtx();

            var list = new List<VerbrauchsBewegung>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.[verbrauchsbewegungen] " +
                "WHERE firma_id=@firma_id AND zeitstempel >= @von AND zeitstempel <= @bis " +
                "ORDER BY zeitstempel DESC;";
            cmd.Parameters.AddWithValue("@von", von);
            cmd.Parameters.AddWithValue("@bis", bis);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<VerbrauchsBewegung>(r));

            return list;
        }

        /// <summary>
        /// Categories sort by sort_order first, and entries with equal sort_order fall back to
        /// alphabetical order by name.
        /// </summary>
        public async Task<ObservableCollection<VerbrauchsKategorie>> GetKategorienAsync()
        {
            var ctx = GetCtx();
            var list = new List<VerbrauchsKategorie>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.[verbrauchskategorien] " +
                "WHERE firma_id=@firma_id " +
                "ORDER BY sort_order, name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<VerbrauchsKategorie>(r));

            return new ObservableCollection<VerbrauchsKategorie>(list);
        }

        /// <summary>
        /// Only FirmaId is stamped here; no user id or timestamps are touched, and the new key is
        /// read back as for the other inserts.
        /// </summary>
        public async Task<VerbrauchsKategorie> InsertKategorieAsync(VerbrauchsKategorie kategorie)
        {
            var ctx = GetCtx();
            kategorie.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<VerbrauchsKategorie>(con, TblKategorie);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(kategorie, "Id", Convert.ToInt32(newIdObj));
            return kategorie;
        }

        /// <summary>
        /// Updates by id within the context firm; the affected-row count is ignored as in the other
        /// updates.
        /// </summary>
        public async Task<VerbrauchsKategorie> UpdateKategorieAsync(VerbrauchsKategorie kategorie)
        {
            var ctx = GetCtx();
            kategorie.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<VerbrauchsKategorie>(con, TblKategorie, "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx, kategorie.Id);

            await cmd.ExecuteNonQueryAsync();
            return kategorie;
        }

        /// <summary>
        /// Same rule as article deletion: both id and firm must match, otherwise nothing is deleted
        /// and no error is raised.
        /// </summary>
        public async Task DeleteKategorieAsync(int id)
        {
            var ctx = GetCtx();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.[verbrauchskategorien] WHERE Id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Cost centres sort by nummer, then by name where numbers are equal.
        /// </summary>
        public async Task<ObservableCollection<Kostenstelle>> GetKostenstellenAsync()
        {
            var ctx = GetCtx();
            var list = new List<Kostenstelle>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.[kostenstellen] " +
                "WHERE firma_id=@firma_id " +
                "ORDER BY nummer, name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Kostenstelle>(r));

            return new ObservableCollection<Kostenstelle>(list);
        }

        /// <summary>
        /// FirmaId is the only field set before the plan is filled; the new key comes back through
        /// ExecuteScalarAsync.
        /// </summary>
        public async Task<Kostenstelle> InsertKostenstelleAsync(Kostenstelle ks)
        {
            var ctx = GetCtx();
            ks.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Kostenstelle>(con, TblKostenstelle);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, ks, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(ks, "Id", Convert.ToInt32(newIdObj));
            return ks;
        }

        /// <summary>
        /// Key value passed to the plan is ks.Id with id and firma_id as key columns; a
        /// non-matching row is silently left unchanged.
        /// </summary>
        public async Task<Kostenstelle> UpdateKostenstelleAsync(Kostenstelle ks)
        {
            var ctx = GetCtx();
            ks.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<Kostenstelle>(con, TblKostenstelle, "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, ks, ctx, ks.Id);

            await cmd.ExecuteNonQueryAsync();
            return ks;
        }

        /// <summary>
        /// Departments of the current firm sorted by name, wrapped in an ObservableCollection after
        /// reading.
        /// </summary>
        public async Task<ObservableCollection<Abteilung>> GetAbteilungenAsync()
        {
            var ctx = GetCtx();
            var list = new List<Abteilung>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.[abteilungen] " +
                "WHERE firma_id=@firma_id " +
                "ORDER BY name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Abteilung>(r));

            return new ObservableCollection<Abteilung>(list);
        }

        /// <summary>
        /// Stamps only FirmaId before insert and writes the returned scalar into Id.
        /// </summary>
        public async Task<Abteilung> InsertAbteilungAsync(Abteilung abt)
        {
            var ctx = GetCtx();
            abt.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Abteilung>(con, TblAbteilung);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abt, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(abt, "Id", Convert.ToInt32(newIdObj));
            return abt;
        }

        /// <summary>
        /// Same update pattern as the other record types: firm forced from context, key abt.Id, row
        /// count ignored.
        /// </summary>
        public async Task<Abteilung> UpdateAbteilungAsync(Abteilung abt)
        {
            var ctx = GetCtx();
            abt.FirmaId = ctx.firma_id;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<Abteilung>(con, TblAbteilung, "id", "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abt, ctx, abt.Id);

            await cmd.ExecuteNonQueryAsync();
            return abt;
        }
    }
}
