/*
 * Reads and writes one firm's HR records in SQL Server tables: employees plus many per-employee
 * tables such as bookings, breaks, absences, approvals, balances, documents, week plans and shift
 * assignments. Each method opens its own connection from the factory, scopes every hand-written
 * statement to the current firm through @firma_id, and maps result rows with SqlModelMapper.Map.
 * Inserts and updates first call GetCtx, which demands a non-empty user id, then stamp Firma_Id
 * and timestamps on the passed object and run SQL from a SqlAutoCommandBuilder plan; for inserts,
 * the returned scalar is written back as Id. Employee deletes run several statements in one
 * transaction, dependent tables before the employee row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Hr;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Implements IHrRepository without caching anything between calls. Each method opens a fresh
    /// connection, runs its statements and disposes connection, command and reader before
    /// returning, so an instance holds only the three delegates and the shared command builder.
    /// </summary>
    public class SqlHrRepository : IHrRepository
    {
        /// <summary>
        /// Called once per method to get a new connection, which that method opens and disposes
        /// through using; a factory that handed back one shared instance would leave it disposed
        /// after the first call.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Read only by GetCtx, so a null or empty user id blocks every builder-based insert and
        /// update, while reads and deletes still run.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder instance serves every write. Each call asks it for a plan on the already
        /// open connection and then applies the plan's Sql and FillParams to a new command.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Fails fast with ArgumentNullException on any null delegate, which lets the rest of the
        /// class invoke the three providers without further null checks.
        /// </summary>
        public SqlHrRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Bundles firm and user for FillParams. The write methods call it before opening a
        /// connection, so a missing user stops the write before any database work and before the
        /// passed object is changed.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            // Guid.Empty counts as missing, the same as null, so a provider returning a default
            // Guid cannot pass as a real user.
            if (userId == null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            // The write methods copy ctx.firma_id into the object's Firma_Id instead of calling
            // the provider again, so object and context carry the same firm within one call.
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        // ===== Zeitkonto-Korrekturen =====

        public async Task<List<HrZeitkontoKorrektur>> GetZeitkontoKorrekturenAsync(int mitarbeiterId, DateTime bis)
        {
            // Loads one employee's corrections with a stichtag up to and including the given day;
            // no match yields an empty list, never null.
            var list = new List<HrZeitkontoKorrektur>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Sorting by stichtag and then id gives rows that share a stichtag a fixed order from
            // call to call.
            cmd.CommandText = @"SELECT * FROM dbo.HR_ZeitkontoKorrekturen
WHERE firma_id=@firma_id AND mitarbeiter_id=@mitarbeiter_id AND stichtag<=@bis
ORDER BY stichtag, id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mitarbeiter_id", mitarbeiterId);
            // bis.Date drops the time of day, so a call made at 17:45 compares against midnight of
            // that day and still includes a stichtag stored at that midnight.
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<HrZeitkontoKorrektur>(reader));
            return list;
        }

        public async Task<HrZeitkontoKorrektur> AddZeitkontoKorrekturAsync(HrZeitkontoKorrektur korrektur)
        {
            // GetCtx runs before the object is touched, so a missing user leaves the caller's
            // object exactly as it was.
            var ctx = GetCtx();
            // Any Id the caller set is discarded; the key of the new row arrives later as the
            // insert's scalar result.
            korrektur.Id = 0;
            korrektur.Firma_Id = ctx.firma_id;
            // This creation time is taken from the UTC clock.
            korrektur.ErstelltAm = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();
            // The plan targets the table named here; FillParams then binds values from the object
            // and from ctx onto the new command.
            var plan = await _builder.BuildInsertAsync<HrZeitkontoKorrektur>(con, "HR_ZeitkontoKorrekturen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, korrektur, ctx);
            // ExecuteScalarAsync yields the first column of the first row that the plan's SQL
            // returns, and Convert.ToInt32 turns it into the id written back on the next line; a
            // null reference would convert to 0.
            var val = await cmd.ExecuteScalarAsync();
            korrektur.Id = Convert.ToInt32(val);
            return korrektur;
        }

        // ===== Mitarbeiter =====

        public async Task<ObservableCollection<Mitarbeiter>> GetMitarbeiterAsync()
        {
            // Collects all employees of the current firm, sorted by Nachname and then Vorname,
            // buffering the rows in a list first.
            var list = new List<Mitarbeiter>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            // The inner using block closes reader and command before the collection is built,
            // while the connection stays open until the method ends.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"SELECT * FROM dbo.HR_Mitarbeiter WHERE firma_id = @firma_id ORDER BY Nachname, Vorname;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    list.Add(SqlModelMapper.Map<Mitarbeiter>(r));
            }
            // The ObservableCollection constructor copies the list's items, so the returned
            // collection does not share storage with the local list.
            return new ObservableCollection<Mitarbeiter>(list);
        }

        public async Task<Mitarbeiter> GetMitarbeiterByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Filtering by firma_id as well as id means an id belonging to another firm behaves
            // exactly like an unknown id.
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.HR_Mitarbeiter WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            // ReadAsync returns false for an empty result, which selects the null branch;
            // otherwise only the first row is mapped.
            return await r.ReadAsync() ? SqlModelMapper.Map<Mitarbeiter>(r) : null;
        }

        public async Task<Mitarbeiter> AddMitarbeiterAsync(Mitarbeiter m)
        {
            // Firm, creating user and both timestamps are stamped before the insert, overwriting
            // whatever the caller put there. The two DateTime.Now calls are separate, so the
            // timestamps can differ by a few ticks.
            var ctx = GetCtx();
            m.Firma_Id = ctx.firma_id;
            // User_Id comes from the context of this call, not from the caller's object.
            m.User_Id = ctx.UserId;
            m.ErstelltAm = DateTime.Now;
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Mitarbeiter>(con, "HR_Mitarbeiter");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx);
            var val = await cmd.ExecuteScalarAsync();
            // The caller's own object is returned with its new Id, not a row read back from the
            // table.
            m.Id = Convert.ToInt32(val);
            return m;
        }

        public async Task<Mitarbeiter> UpdateMitarbeiterAsync(Mitarbeiter m)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed before FillParams reads the object, so the value bound
            // belongs to this call.
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Passing "id" and "firma_id" as key columns, with m.Id as whereId, limits the update
            // to this record. Unlike the insert path, Firma_Id on the object is not reset here.
            var plan = await _builder.BuildUpdateAsync<Mitarbeiter>(con, "HR_Mitarbeiter", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx, whereId: m.Id);
            // The affected-row count is not read, so an Id that matches no row of this firm
            // finishes without error and returns the object as passed.
            await cmd.ExecuteNonQueryAsync();
            return m;
        }

        public async Task DeleteMitarbeiterAsync(int id)
        {
            // The firm id is read once and reused by every statement, so the whole cascade runs
            // against one firm even if the provider's result changes meanwhile.
            var firmaId = _firmaIdProvider();
            // Lists the tables whose rows for this employee are removed before the employee row
            // itself, in array order; rows in tables not named here stay.
            var childDeletes = new[] {
                "HR_DokumentFeldAusblendungen", "HR_DokumentFeldVorlagen",
                "HR_ArbeitsortAbweichungen", "HR_Wochenplan", "HR_ArbeitsortEinstellungen",
                "HR_MitarbeiterBemerkungen", "HR_MitarbeiterQualifikationen", "HR_MitarbeiterEigentum", "HR_MitarbeiterDokumente",
                "HR_Aussendienst", "HR_AenderungsProtokoll", "HR_Monatssaldo", "HR_Abwesenheiten", "HR_Genehmigungen",
                "HR_Pausen", "HR_Zeitbuchungen", "HR_ZeitkontoKorrekturen", "HR_SchichtZuweisungen"
            };

            using var con = _connectionFactory();
            await con.OpenAsync();
            // All statements share this transaction, so the employee and its dependent rows
            // disappear together or not at all.
            using var tx = con.BeginTransaction();
            try
            {
                foreach (var t in childDeletes)
                {
                    using var cmd = con.CreateCommand();
                    // SqlClient rejects a command on a connection with a pending local transaction
                    // unless its Transaction is set, so each command is bound to tx.
                    cmd.Transaction = tx;
                    // OBJECT_ID with type U checks that the user table exists, so a database
                    // lacking one of these tables skips that delete instead of aborting the
                    // transaction. Only the fixed names from the array are spliced into the text;
                    // id and firm go through parameters.
                    cmd.CommandText =
                        $"IF OBJECT_ID(N'dbo.{t}', N'U') IS NOT NULL " +
                        $"DELETE FROM dbo.{t} WHERE mitarbeiter_id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Employees whose vorgesetzter_id points at the one being deleted are detached
                    // first, so no remaining employee still names a removed one as superior.
                    cmd.CommandText = "UPDATE dbo.HR_Mitarbeiter SET vorgesetzter_id = NULL WHERE vorgesetzter_id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The employee row goes last, after all rows in the listed tables that
                    // referred to it are gone.
                    cmd.CommandText = "DELETE FROM dbo.HR_Mitarbeiter WHERE id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }
                // Reached only when every statement succeeded. An unknown id makes each statement
                // affect zero rows, and the commit still runs without error.
                tx.Commit();
            }
            catch
            {
                // Any exception rolls back all earlier statements, and throw; rethrows it with its
                // original stack trace.
                tx.Rollback();
                throw;
            }
        }

        public async Task DeleteAllMitarbeiterAsync()
        {
            // Read once, so the whole batch targets one firm.
            var firmaId = _firmaIdProvider();
            // Statements run in this order: dependent tables through DeleteIfTableExists, each
            // skipped if the table is absent; then every vorgesetzter_id of the firm is cleared;
            // then all employees of the firm are deleted. The HR_DokumentFeldVorlagen entry
            // appends a condition to the open WHERE clause. Only templates bound to an employee
            // are removed; templates with a null mitarbeiter_id, which
            // GetDokumentFeldVorlagenAsync shows to every employee, remain.
            var deletes = new[] {
                DeleteIfTableExists("HR_Pausen"),
                DeleteIfTableExists("HR_Zeitbuchungen"),
                DeleteIfTableExists("HR_ZeitkontoKorrekturen"),
                DeleteIfTableExists("HR_SchichtZuweisungen"),
                DeleteIfTableExists("HR_Genehmigungen"),
                DeleteIfTableExists("HR_Abwesenheiten"),
                DeleteIfTableExists("HR_Monatssaldo"),
                DeleteIfTableExists("HR_AenderungsProtokoll"),
                DeleteIfTableExists("HR_Aussendienst"),
                DeleteIfTableExists("HR_MitarbeiterDokumente"),
                DeleteIfTableExists("HR_MitarbeiterEigentum"),
                DeleteIfTableExists("HR_MitarbeiterQualifikationen"),
                DeleteIfTableExists("HR_MitarbeiterBemerkungen"),
                DeleteIfTableExists("HR_DokumentFeldAusblendungen"),
                DeleteIfTableExists("HR_DokumentFeldVorlagen") + " AND mitarbeiter_id IS NOT NULL",
                DeleteIfTableExists("HR_ArbeitsortAbweichungen"),
                DeleteIfTableExists("HR_Wochenplan"),
                DeleteIfTableExists("HR_ArbeitsortEinstellungen"),
                "UPDATE dbo.HR_Mitarbeiter SET vorgesetzter_id = NULL WHERE firma_id = @firma_id",
                "DELETE FROM dbo.HR_Mitarbeiter WHERE firma_id = @firma_id"
            };
            using var con = _connectionFactory();
            await con.OpenAsync();
            // One transaction spans all statements: a failure in any of them undoes the earlier
            // deletes, and the exception is rethrown.
            using var tx = con.BeginTransaction();
            try
            {
                foreach (var sql in deletes)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    // Every statement in the array refers only to @firma_id, so binding that one
                    // parameter per command covers them all.
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        // ===== Zeitbuchungen =====

        public async Task<List<HrZeitbuchung>> GetZeitbuchungenAsync(int mitarbeiterId, DateTime datum)
        {
            // Collects one employee's bookings for a single calendar day, in zeitpunkt order.
            var list = new List<HrZeitbuchung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // CAST(datum AS DATE) drops any time stored in datum, and datum.Date drops the
            // caller's, so a booking at 23:50 matches a call made at 08:00 of the same day.
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Zeitbuchungen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND CAST(datum AS DATE) = @datum
ORDER BY zeitpunkt;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@datum", datum.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrZeitbuchung>(r));
            return list;
        }

        public async Task<List<HrZeitbuchung>> GetZeitbuchungenByRangeAsync(DateTime von, DateTime bis)
        {
            // Collects bookings of all employees from von through bis inclusive, grouped by
            // employee and in time order within each. A von later than bis gives an empty list,
            // because BETWEEN then matches nothing.
            var list = new List<HrZeitbuchung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Zeitbuchungen
WHERE firma_id = @firma_id AND CAST(datum AS DATE) BETWEEN @von AND @bis
ORDER BY mitarbeiter_id, zeitpunkt;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // Both bounds lose their time of day. Together with the CAST in the query, every
            // booking on the bis day is included whatever time it carries.
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrZeitbuchung>(r));
            return list;
        }

        public async Task<HrZeitbuchung> AddZeitbuchungAsync(HrZeitbuchung buchung)
        {
            // Creation user and time come from this call; unlike the employee insert, no
            // GeaendertAm is stamped.
            var ctx = GetCtx();
            buchung.Firma_Id = ctx.firma_id;
            buchung.ErstelltVon = ctx.UserId;
            buchung.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrZeitbuchung>(con, "HR_Zeitbuchungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, buchung, ctx);
            var val = await cmd.ExecuteScalarAsync();
            // The scalar the plan returns becomes the booking's Id, as in the other inserts.
            buchung.Id = Convert.ToInt32(val);
            return buchung;
        }

        public async Task<HrZeitbuchung> UpdateZeitbuchungAsync(HrZeitbuchung buchung)
        {
            // The context serves FillParams and the user check; nothing on the booking is stamped
            // before the update.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrZeitbuchung>(con, "HR_Zeitbuchungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, buchung, ctx, whereId: buchung.Id);
            // The row count is ignored, so an Id that matches no row of this firm passes without
            // error.
            await cmd.ExecuteNonQueryAsync();
            return buchung;
        }

        public async Task DeleteZeitbuchungAsync(int id)
        {
            // Deletes by id within the current firm; an unknown id, or one from another firm,
            // deletes nothing and raises no error.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Zeitbuchungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllPausenAsync()
        {
            // Removes every break of the current firm in a single statement with no transaction;
            // bookings stay.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Pausen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllZeitbuchungenAsync()
        {
            // Removes every booking of the firm but keeps the breaks; ResetAllStempeldatenAsync
            // removes both together.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Zeitbuchungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Stempeldaten-Reset (nur Stempeldaten, Stammdaten bleiben) =====
        public async Task ResetAllStempeldatenAsync()
        {
            // Both deletes share a transaction, so a failure in the bookings delete also restores
            // the breaks already deleted.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();
            try
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Breaks go first and bookings second, inside the one transaction.
                    cmd.CommandText = "DELETE FROM dbo.HR_Pausen WHERE firma_id = @firma_id;";
                    // The provider is called again for each statement rather than once per method.
                    cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                    await cmd.ExecuteNonQueryAsync();
                }
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM dbo.HR_Zeitbuchungen WHERE firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                    await cmd.ExecuteNonQueryAsync();
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        public async Task DeleteAllMonatssaldenAsync()
        {
            // Clears all monthly balance rows of the current firm in one statement, outside any
            // transaction.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Monatssaldo WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllGenehmigungenAsync()
        {
            // Removes every approval of the firm, regardless of typ or status.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Genehmigungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllAenderungsProtokollAsync()
        {
            // Empties the firm's change log in one statement.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_AenderungsProtokoll WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Pausen =====

        public async Task<List<HrPause>> GetPausenAsync(int mitarbeiterId, DateTime datum)
        {
            // Collects one employee's breaks for a day, ordered by start_zeit. The day is matched
            // the same way as for bookings, by casting datum to a date.
            var list = new List<HrPause>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Pausen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND CAST(datum AS DATE) = @datum
ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@datum", datum.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrPause>(r));
            return list;
        }

        public async Task<List<HrPause>> GetPausenByDateAsync(DateTime datum)
        {
            // Collects breaks of all employees on one day, ordered only by start_zeit, so rows of
            // different employees interleave in start order.
            var list = new List<HrPause>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Pausen
WHERE firma_id = @firma_id AND CAST(datum AS DATE) = @datum
ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@datum", datum.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrPause>(r));
            return list;
        }

        public async Task<List<HrPause>> GetPausenByMitarbeiterRangeAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            // Collects one employee's breaks from von through bis inclusive, sorted by datum and
            // then start_zeit so each day's breaks stay together.
            var list = new List<HrPause>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Pausen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
  AND CAST(datum AS DATE) BETWEEN @von AND @bis
ORDER BY datum, start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrPause>(r));
            return list;
        }

        public async Task<HrPause> AddPauseAsync(HrPause pause)
        {
            // The context is taken before the try, so a missing user throws
            // InvalidOperationException and never reaches the fallback.
            var ctx = GetCtx();
            pause.Firma_Id = ctx.firma_id;
            pause.ErstelltAm = DateTime.Now;

            // The try covers connection, plan and insert. Only a SqlException whose number
            // DbUniqueViolation.IstSqlNummer accepts enters the fallback; every other failure
            // propagates.
            try
            {
                using var con = _connectionFactory();
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<HrPause>(con, "HR_Pausen");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, pause, ctx);
                var val = await cmd.ExecuteScalarAsync();
                pause.Id = Convert.ToInt32(val);
                return pause;
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                // The first connection was disposed when control left the try block, so the
                // fallback opens a second one.
                using var con = _connectionFactory();
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                // Looks for the employee's most recent break that has no ende_zeit; ties on
                // start_zeit are broken by the higher id.
                cmd.CommandText = "SELECT TOP 1 * FROM dbo.HR_Pausen WHERE firma_id = @f AND mitarbeiter_id = @m AND ende_zeit IS NULL ORDER BY start_zeit DESC, id DESC;";
                // pause.Firma_Id was set from the context above, so the lookup stays inside the
                // same firm.
                cmd.Parameters.AddWithValue("@f", pause.Firma_Id);
                cmd.Parameters.AddWithValue("@m", pause.MitarbeiterId);
                using var r = await cmd.ExecuteReaderAsync();
                // On a match, the freshly mapped row is returned instead of the passed object,
                // whose Id stays unchanged.
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<HrPause>(r);
                // When no open break is found, throw; rethrows the original SqlException from the
                // insert.
                throw;
            }
        }

        public async Task<HrPause> UpdatePauseAsync(HrPause pause)
        {
            // Updates without touching any timestamp; the context serves FillParams and the user
            // check.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrPause>(con, "HR_Pausen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, pause, ctx, whereId: pause.Id);
            await cmd.ExecuteNonQueryAsync();
            return pause;
        }

        public async Task DeletePauseAsync(int id)
        {
            // Deletes by id within the current firm; an unknown id deletes nothing.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Pausen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Abwesenheiten =====

        public async Task<ObservableCollection<HrAbwesenheit>> GetAbwesenheitenAsync()
        {
            // Collects all absences of the firm, latest von_datum first, wrapped at the end in an
            // ObservableCollection built from a copy of the list.
            var list = new List<HrAbwesenheit>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Abwesenheiten WHERE firma_id = @firma_id ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAbwesenheit>(r));
            return new ObservableCollection<HrAbwesenheit>(list);
        }

        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByMitarbeiterAsync(int mitarbeiterId)
        {
            // Collects one employee's absences, latest von_datum first; an employee without
            // absences yields an empty list.
            var list = new List<HrAbwesenheit>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Abwesenheiten
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAbwesenheit>(r));
            return list;
        }

        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByRangeAsync(DateTime von, DateTime bis)
        {
            var list = new List<HrAbwesenheit>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Applies an overlap test: an absence is returned when it starts on or before bis and
            // ends on or after von. Example: an absence from day 3 to day 10 and a range from day
            // 8 to day 20 overlap, because 3 <= 20 and 10 >= 8.
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Abwesenheiten
WHERE firma_id = @firma_id AND von_datum <= @bis AND bis_datum >= @von
ORDER BY von_datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            // Both bounds are midnight values here, so a von_datum carrying a time on the bis day
            // is later than @bis and falls outside.
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAbwesenheit>(r));
            return list;
        }

        public async Task<HrAbwesenheit> AddAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            var ctx = GetCtx();
            // Both timestamps use the local clock; Firma_Id comes from the context.
            abwesenheit.Firma_Id = ctx.firma_id;
            abwesenheit.ErstelltAm = DateTime.Now;
            abwesenheit.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrAbwesenheit>(con, "HR_Abwesenheiten");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abwesenheit, ctx);
            var val = await cmd.ExecuteScalarAsync();
            abwesenheit.Id = Convert.ToInt32(val);
            return abwesenheit;
        }

        public async Task<HrAbwesenheit> UpdateAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed; ErstelltAm stays as the caller holds it.
            abwesenheit.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrAbwesenheit>(con, "HR_Abwesenheiten", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abwesenheit, ctx, whereId: abwesenheit.Id);
            await cmd.ExecuteNonQueryAsync();
            return abwesenheit;
        }

        public async Task DeleteAbwesenheitAsync(int id)
        {
            // Only the absence row is removed; approvals that reference it are left for
            // DeleteGenehmigungenByReferenzAsync.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Abwesenheiten WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllAbwesenheitenAsync()
        {
            // Deletes every absence of the firm; approvals referring to them are not touched,
            // unlike in DeleteAbwesenheitenByArtAsync.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Abwesenheiten WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAbwesenheitenByArtAsync(IReadOnlyCollection<AbwesenheitArt> arten)
        {
            // A null or empty set returns before any connection opens, so no statement with an
            // empty IN list is ever built.
            if (arten == null || arten.Count == 0) return;

            var paramNamen = new List<string>();
            var werte = new List<int>();
            int i = 0;
            // Creates one numbered parameter per art. Two arten give @art0 and @art1 with their
            // int enum values, and inClause becomes "@art0, @art1". A repeated art adds a second
            // parameter with the same value, which IN treats as a single match.
            foreach (var art in arten)
            {
                paramNamen.Add("@art" + i);
                werte.Add((int)art);
                i++;
            }
            string inClause = string.Join(", ", paramNamen);

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The approvals go first because their subquery needs the absence ids still in the
            // table; after the absence delete it would match nothing. Only parameter names are
            // spliced into the text; the values are bound below.
            cmd.CommandText = $@"
DELETE FROM dbo.HR_Genehmigungen
WHERE firma_id = @firma_id
  AND typ = @typ
  AND referenz_id IN (
      SELECT id FROM dbo.HR_Abwesenheiten
      WHERE firma_id = @firma_id AND art IN ({inClause}));
DELETE FROM dbo.HR_Abwesenheiten
WHERE firma_id = @firma_id AND art IN ({inClause});";
            // @firma_id appears three times in the batch but is bound once, since a named
            // parameter serves every occurrence.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // Limits the approval delete to the Abwesenheit type, so approvals of other types
            // whose referenz_id equals an absence id stay.
            cmd.Parameters.AddWithValue("@typ", (int)GenehmigungsTyp.Abwesenheit);
            for (int idx = 0; idx < paramNamen.Count; idx++)
                cmd.Parameters.AddWithValue(paramNamen[idx], werte[idx]);
            // Both statements travel in one command and one round trip.
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Änderungsprotokoll =====

        public async Task<List<HrAenderungsProtokoll>> GetProtokollAsync(int mitarbeiterId)
        {
            // Collects one employee's change-log entries, newest geaendert_am first.
            var list = new List<HrAenderungsProtokoll>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_AenderungsProtokoll
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
ORDER BY geaendert_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAenderungsProtokoll>(r));
            return list;
        }

        public async Task<HrAenderungsProtokoll> AddProtokollAsync(HrAenderungsProtokoll eintrag)
        {
            var ctx = GetCtx();
            // GeaendertVon and GeaendertAm come from the context and the local clock, replacing
            // any caller values.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.GeaendertVon = ctx.UserId;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrAenderungsProtokoll>(con, "HR_AenderungsProtokoll");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        // ===== Genehmigungen =====

        public async Task<List<HrGenehmigung>> GetGenehmigungenAsync()
        {
            // Collects all approvals of the firm, newest erstellt_am first.
            var list = new List<HrGenehmigung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Genehmigungen WHERE firma_id = @firma_id ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrGenehmigung>(r));
            return list;
        }

        public async Task<List<HrGenehmigung>> GetOffeneGenehmigungenAsync()
        {
            // Returns the same rows as the full list, limited to those whose status column is 0.
            var list = new List<HrGenehmigung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Genehmigungen WHERE firma_id = @firma_id AND status = 0 ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrGenehmigung>(r));
            return list;
        }

        public async Task<List<HrGenehmigung>> GetGenehmigungenByMitarbeiterAsync(int mitarbeiterId)
        {
            // Collects one employee's approvals, newest first.
            var list = new List<HrGenehmigung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Genehmigungen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrGenehmigung>(r));
            return list;
        }

        public async Task<HrGenehmigung> AddGenehmigungAsync(HrGenehmigung genehmigung)
        {
            var ctx = GetCtx();
            // Only firm and creation time are stamped; no user is written onto the approval here.
            genehmigung.Firma_Id = ctx.firma_id;
            genehmigung.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrGenehmigung>(con, "HR_Genehmigungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, genehmigung, ctx);
            var val = await cmd.ExecuteScalarAsync();
            genehmigung.Id = Convert.ToInt32(val);
            return genehmigung;
        }

        public async Task<HrGenehmigung> UpdateGenehmigungAsync(HrGenehmigung genehmigung)
        {
            // Updates keyed by id and firm; no timestamp is changed on the object.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrGenehmigung>(con, "HR_Genehmigungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, genehmigung, ctx, whereId: genehmigung.Id);
            await cmd.ExecuteNonQueryAsync();
            return genehmigung;
        }

        public async Task DeleteGenehmigungAsync(int id)
        {
            // Deletes one approval by id within the firm; an unknown id deletes nothing.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Genehmigungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteGenehmigungenByReferenzAsync(int referenzId, GenehmigungsTyp typ)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Matches referenz_id together with typ, so approvals of another type that share the
            // same referenz_id survive; the enum is bound as its int value.
            cmd.CommandText = "DELETE FROM dbo.HR_Genehmigungen WHERE referenz_id = @referenz_id AND typ = @typ AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@referenz_id", referenzId);
            cmd.Parameters.AddWithValue("@typ", (int)typ);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== HR-Einstellungen =====

        public async Task<HrEinstellungen> GetHrEinstellungenAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Reads at most one settings row per firm; null means none has been saved yet.
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.HR_Einstellungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<HrEinstellungen>(r) : null;
        }

        public async Task<HrEinstellungen> SaveHrEinstellungenAsync(HrEinstellungen einstellungen)
        {
            var ctx = GetCtx();
            einstellungen.Firma_Id = ctx.firma_id;
            // Firm and change time are stamped on both the update and the insert path.
            einstellungen.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Id > 0 marks an existing row, which is updated; 0 or a negative Id inserts. Example:
            // a new object with Id 0 is inserted and gets, say, 7 as its Id; saving it again then
            // takes the update branch.
            if (einstellungen.Id > 0)
            {
                var plan = await _builder.BuildUpdateAsync<HrEinstellungen>(con, "HR_Einstellungen", "id", "firma_id");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellungen, ctx, whereId: einstellungen.Id);
                // The affected-row count is ignored, as in the other updates.
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var plan = await _builder.BuildInsertAsync<HrEinstellungen>(con, "HR_Einstellungen");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellungen, ctx);
                var val = await cmd.ExecuteScalarAsync();
                // Only the insert branch changes Id.
                einstellungen.Id = Convert.ToInt32(val);
            }
            return einstellungen;
        }

        // ===== Monatssalden =====

        public async Task<List<HrMonatssaldo>> GetMonatssaldenAsync(int mitarbeiterId, int jahr)
        {
            var list = new List<HrMonatssaldo>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects one employee's balances for a year, ordered by monat; a year without
            // balances yields an empty list.
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Monatssaldo
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND jahr = @jahr
ORDER BY monat;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@jahr", jahr);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrMonatssaldo>(r));
            return list;
        }

        public async Task<HrMonatssaldo> GetMonatssaldoAsync(int mitarbeiterId, int jahr, int monat)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Selects exactly one month of one employee; TOP 1 keeps the result to a single row,
            // and null comes back when none exists.
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.HR_Monatssaldo
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND jahr = @jahr AND monat = @monat;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@jahr", jahr);
            cmd.Parameters.AddWithValue("@monat", monat);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<HrMonatssaldo>(r) : null;
        }

        public async Task<HrMonatssaldo> SaveMonatssaldoAsync(HrMonatssaldo saldo)
        {
            var ctx = GetCtx();
            saldo.Firma_Id = ctx.firma_id;
            saldo.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Follows the same upsert rule as SaveHrEinstellungenAsync: Id > 0 updates by id and
            // firm, anything else inserts and writes the new key back.
            if (saldo.Id > 0)
            {
                var plan = await _builder.BuildUpdateAsync<HrMonatssaldo>(con, "HR_Monatssaldo", "id", "firma_id");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, saldo, ctx, whereId: saldo.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var plan = await _builder.BuildInsertAsync<HrMonatssaldo>(con, "HR_Monatssaldo");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, saldo, ctx);
                var val = await cmd.ExecuteScalarAsync();
                saldo.Id = Convert.ToInt32(val);
            }
            return saldo;
        }

        public async Task<List<HrMonatssaldo>> GetAllMonatssaldenAsync(int jahr, int monat)
        {
            var list = new List<HrMonatssaldo>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects balances of all employees for one month, ordered by mitarbeiter_id.
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Monatssaldo
WHERE firma_id = @firma_id AND jahr = @jahr AND monat = @monat
ORDER BY mitarbeiter_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);
            cmd.Parameters.AddWithValue("@monat", monat);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrMonatssaldo>(r));
            return list;
        }

        // ===== Aussendienst =====

        public async Task<List<HrAussendienst>> GetAussendienstAsync()
        {
            var list = new List<HrAussendienst>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects all field-service entries of the firm, latest von_datum first.
            cmd.CommandText = "SELECT * FROM dbo.HR_Aussendienst WHERE firma_id = @firma_id ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAussendienst>(r));
            return list;
        }

        public async Task<List<HrAussendienst>> GetAussendienstByMitarbeiterAsync(int mitarbeiterId)
        {
            var list = new List<HrAussendienst>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects one employee's field-service entries, latest von_datum first.
            cmd.CommandText = "SELECT * FROM dbo.HR_Aussendienst WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAussendienst>(r));
            return list;
        }

        public async Task<List<HrAussendienst>> GetAussendienstByRangeAsync(DateTime von, DateTime bis)
        {
            var list = new List<HrAussendienst>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Uses the same overlap test as for absences: an entry is returned when it starts on
            // or before @bis and ends on or after @von.
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Aussendienst
WHERE firma_id = @firma_id AND von_datum <= @bis AND bis_datum >= @von
ORDER BY von_datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            // The upper bound moves to the last second of the bis day. A bis at 08:00 becomes
            // 23:59:59 of that day, so entries starting later that day still count, unlike with
            // the midnight bound used for absences.
            cmd.Parameters.AddWithValue("@bis", bis.Date.AddDays(1).AddSeconds(-1));
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrAussendienst>(r));
            return list;
        }

        public async Task<HrAussendienst> AddAussendienstAsync(HrAussendienst eintrag)
        {
            var ctx = GetCtx();
            // Firm and both timestamps are stamped before the insert, replacing caller values.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrAussendienst>(con, "HR_Aussendienst");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrAussendienst> UpdateAussendienstAsync(HrAussendienst eintrag)
        {
            var ctx = GetCtx();
            // Only GeaendertAm is refreshed before the update.
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrAussendienst>(con, "HR_Aussendienst", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteAussendienstAsync(int id)
        {
            // Deletes one entry by id within the firm; an unknown id deletes nothing.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Aussendienst WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Mitarbeiter-Dokumente =====

        public async Task<List<HrMitarbeiterDokument>> GetMitarbeiterDokumenteAsync(int mitarbeiterId)
        {
            var list = new List<HrMitarbeiterDokument>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects one employee's documents, most recent hochgeladen_am first.
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterDokumente
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY hochgeladen_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterDokument>(r));
            return list;
        }

        public async Task<List<HrMitarbeiterDokument>> GetAlleMitarbeiterDokumenteAsync()
        {
            var list = new List<HrMitarbeiterDokument>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects documents of all employees, grouped by mitarbeiter_id and newest first
            // within each.
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterDokumente
WHERE firma_id = @firma_id ORDER BY mitarbeiter_id, hochgeladen_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterDokument>(r));
            return list;
        }

        public async Task<HrMitarbeiterDokument> AddMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            var ctx = GetCtx();
            dok.Firma_Id = ctx.firma_id;
            // HochgeladenAm is set to the local time of this call, replacing any caller value.
            dok.HochgeladenAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterDokument>(con, "HR_MitarbeiterDokumente");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dok, ctx);
            var val = await cmd.ExecuteScalarAsync();
            dok.Id = Convert.ToInt32(val);
            return dok;
        }

        public async Task<HrMitarbeiterDokument> UpdateMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            // Updates without touching timestamps on the object.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterDokument>(con, "HR_MitarbeiterDokumente", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dok, ctx, whereId: dok.Id);
            await cmd.ExecuteNonQueryAsync();
            return dok;
        }

        public async Task DeleteMitarbeiterDokumentAsync(int id)
        {
            // Removes the document row only.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterDokumente WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Dokument-Feld-Vorlagen =====

        public async Task<List<HrDokumentFeldVorlage>> GetDokumentFeldVorlagenAsync(int mitarbeiterId)
        {
            var list = new List<HrDokumentFeldVorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Selects the templates visible to one employee: those with a null mitarbeiter_id,
            // shared by the firm, plus the employee's own, minus any the employee has hidden.
            // Example: shared templates 1 and 2, own template 5, and a hide row for template 2
            // give templates 1 and 5. Hide rows are also matched on firm.
            cmd.CommandText = @"SELECT v.* FROM dbo.HR_DokumentFeldVorlagen v
WHERE v.firma_id = @firma_id AND (v.mitarbeiter_id IS NULL OR v.mitarbeiter_id = @mid)
AND NOT EXISTS (
    SELECT 1 FROM dbo.HR_DokumentFeldAusblendungen a
    WHERE a.vorlage_id = v.id AND a.mitarbeiter_id = @mid AND a.firma_id = @firma_id
)
ORDER BY v.sort_order, v.name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrDokumentFeldVorlage>(r));
            return list;
        }

        public async Task<List<HrDokumentFeldVorlage>> GetAlleDokumentFeldVorlagenAsync()
        {
            var list = new List<HrDokumentFeldVorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Returns every template of the firm, shared and employee-bound alike, without
            // applying hide rows.
            cmd.CommandText = @"SELECT * FROM dbo.HR_DokumentFeldVorlagen
WHERE firma_id = @firma_id ORDER BY sort_order, name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrDokumentFeldVorlage>(r));
            return list;
        }

        public async Task<HrDokumentFeldVorlage> GetDokumentFeldVorlageByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Has no TOP; only the first row read is mapped, and null comes back when the id is
            // unknown or belongs to another firm.
            cmd.CommandText = @"SELECT * FROM dbo.HR_DokumentFeldVorlagen
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<HrDokumentFeldVorlage>(r) : null;
        }

        public async Task<int> CountDokumentFeldVorlagenAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // COUNT(*) always returns one row, so the scalar is 0 rather than null when the firm
            // has no templates.
            cmd.CommandText = "SELECT COUNT(*) FROM dbo.HR_DokumentFeldVorlagen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        public async Task<HrDokumentFeldVorlage> AddDokumentFeldVorlageAsync(HrDokumentFeldVorlage vorlage)
        {
            var ctx = GetCtx();
            // Only Firma_Id is stamped; no timestamps are written on templates.
            vorlage.Firma_Id = ctx.firma_id;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrDokumentFeldVorlage>(con, "HR_DokumentFeldVorlagen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx);
            var val = await cmd.ExecuteScalarAsync();
            vorlage.Id = Convert.ToInt32(val);
            return vorlage;
        }

        public async Task DeleteDokumentFeldVorlageAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Hide rows referring to this template are not deleted here.
            cmd.CommandText = "DELETE FROM dbo.HR_DokumentFeldVorlagen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAlleDokumentFeldVorlagenAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Removes every template of the firm, shared ones included, unlike the employee wipe,
            // which spares templates without a mitarbeiter_id.
            cmd.CommandText = "DELETE FROM dbo.HR_DokumentFeldVorlagen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<HashSet<int>> GetAusgeblendeteDokumentFeldVorlageIdsAsync(int mitarbeiterId)
        {
            var ids = new HashSet<int>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Reads the ids of templates this employee has hidden into a HashSet, so duplicate
            // rows collapse to one entry.
            cmd.CommandText = @"SELECT vorlage_id FROM dbo.HR_DokumentFeldAusblendungen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) ids.Add(r.GetInt32(0));
            return ids;
        }

        public async Task AddDokumentFeldAusblendungAsync(int mitarbeiterId, int vorlageId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The IF NOT EXISTS guard means a second call with the same firm, employee and
            // template inserts nothing. This insert does not call GetCtx, so it runs without a
            // user id.
            cmd.CommandText = @"IF NOT EXISTS (
    SELECT 1 FROM dbo.HR_DokumentFeldAusblendungen
    WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND vorlage_id = @vid
)
INSERT INTO dbo.HR_DokumentFeldAusblendungen (firma_id, mitarbeiter_id, vorlage_id)
VALUES (@firma_id, @mid, @vid);";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@vid", vorlageId);
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Mitarbeiter-Eigentum =====

        public async Task<List<HrMitarbeiterEigentum>> GetMitarbeiterEigentumAsync(int mitarbeiterId)
        {
            var list = new List<HrMitarbeiterEigentum>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Sorting by ausgegeben_am descending and then id descending lists items issued on the
            // same day with the higher id first.
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterEigentum
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY ausgegeben_am DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterEigentum>(r));
            return list;
        }

        public async Task<HrMitarbeiterEigentum> AddMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            var ctx = GetCtx();
            // Firm and creation time are stamped; no change time is set for property items.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterEigentum>(con, "HR_MitarbeiterEigentum");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrMitarbeiterEigentum> UpdateMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            // Updates by id and firm without changing any timestamp.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterEigentum>(con, "HR_MitarbeiterEigentum", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteMitarbeiterEigentumAsync(int id)
        {
            // Deletes one property row by id within the firm.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterEigentum WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Mitarbeiter-Qualifikationen =====

        public async Task<List<HrMitarbeiterQualifikation>> GetMitarbeiterQualifikationenAsync(int mitarbeiterId)
        {
            var list = new List<HrMitarbeiterQualifikation>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects one employee's qualifications, sorted by kategorie and then titel.
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterQualifikationen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY kategorie, titel;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterQualifikation>(r));
            return list;
        }

        public async Task<HrMitarbeiterQualifikation> AddMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag)
        {
            var ctx = GetCtx();
            // Firm and creation time are stamped, replacing caller values.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterQualifikation>(con, "HR_MitarbeiterQualifikationen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrMitarbeiterQualifikation> UpdateMitarbeiterQualifikationAsync(HrMitarbeiterQualifikation eintrag)
        {
            // Updates by id and firm; no timestamp is refreshed.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterQualifikation>(con, "HR_MitarbeiterQualifikationen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteMitarbeiterQualifikationAsync(int id)
        {
            // Deletes one qualification by id within the firm.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterQualifikationen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Mitarbeiter-Bemerkungen =====

        public async Task<List<HrMitarbeiterBemerkung>> GetMitarbeiterBemerkungenAsync(int mitarbeiterId)
        {
            var list = new List<HrMitarbeiterBemerkung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Lists the highest wichtigkeit first and, within equal importance, the most recently
            // changed remark first.
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterBemerkungen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
ORDER BY wichtigkeit DESC, geaendert_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterBemerkung>(r));
            return list;
        }

        public async Task<List<HrMitarbeiterBemerkung>> GetAlleMitarbeiterBemerkungenAsync()
        {
            var list = new List<HrMitarbeiterBemerkung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects remarks of all employees, grouped by mitarbeiter_id and most important
            // first within each.
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterBemerkungen
WHERE firma_id = @firma_id ORDER BY mitarbeiter_id, wichtigkeit DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterBemerkung>(r));
            return list;
        }

        public async Task<HrMitarbeiterBemerkung> AddMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            var ctx = GetCtx();
            // Firm and both timestamps come from this call.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterBemerkung>(con, "HR_MitarbeiterBemerkungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrMitarbeiterBemerkung> UpdateMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed before FillParams reads the object.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterBemerkung>(con, "HR_MitarbeiterBemerkungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteMitarbeiterBemerkungAsync(int id)
        {
            // Deletes one remark by id within the firm.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterBemerkungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Arbeitsort-Einstellungen =====

        public async Task<HrArbeitsortEinstellung> GetArbeitsortEinstellungAsync(int mitarbeiterId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Reads at most one setting per employee; null when the employee has none.
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.HR_ArbeitsortEinstellungen WHERE firma_id = @firma_id AND mitarbeiter_id = @mid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<HrArbeitsortEinstellung>(r) : null;
        }

        public async Task<HrArbeitsortEinstellung> AddArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            var ctx = GetCtx();
            // Firm and both timestamps are stamped before the insert.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrArbeitsortEinstellung>(con, "HR_ArbeitsortEinstellungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrArbeitsortEinstellung> UpdateArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            var ctx = GetCtx();
            // Only GeaendertAm is refreshed; the row is matched by id and firm.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrArbeitsortEinstellung>(con, "HR_ArbeitsortEinstellungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        // ===== Wochenplan =====

        public async Task<List<HrWochenplan>> GetWochenplanAsync(int mitarbeiterId)
        {
            var list = new List<HrWochenplan>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects one employee's week-plan rows ordered by wochentag.
            cmd.CommandText = "SELECT * FROM dbo.HR_Wochenplan WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY wochentag;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrWochenplan>(r));
            return list;
        }

        public async Task<HrWochenplan> AddWochenplanAsync(HrWochenplan eintrag)
        {
            var ctx = GetCtx();
            // Firm and both timestamps are stamped before the insert.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrWochenplan>(con, "HR_Wochenplan");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrWochenplan> UpdateWochenplanAsync(HrWochenplan eintrag)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed before the update.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrWochenplan>(con, "HR_Wochenplan", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteWochenplanAsync(int id)
        {
            // Deletes one week-plan row by id within the firm.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Wochenplan WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Arbeitsort-Abweichungen =====

        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenAsync(int mitarbeiterId)
        {
            var list = new List<HrArbeitsortAbweichung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Collects one employee's deviations, latest datum first.
            cmd.CommandText = "SELECT * FROM dbo.HR_ArbeitsortAbweichungen WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrArbeitsortAbweichung>(r));
            return list;
        }

        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenByRangeAsync(DateTime von, DateTime bis)
        {
            var list = new List<HrArbeitsortAbweichung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Matches days the same way as the booking range: CAST drops the stored time, .Date
            // drops the caller's, and both ends are inclusive.
            cmd.CommandText = "SELECT * FROM dbo.HR_ArbeitsortAbweichungen WHERE firma_id = @firma_id AND CAST(datum AS DATE) BETWEEN @von AND @bis ORDER BY datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrArbeitsortAbweichung>(r));
            return list;
        }

        public async Task<HrArbeitsortAbweichung> AddArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            var ctx = GetCtx();
            // Firm and both timestamps are stamped before the insert.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrArbeitsortAbweichung>(con, "HR_ArbeitsortAbweichungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        public async Task<HrArbeitsortAbweichung> UpdateArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed before the update.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrArbeitsortAbweichung>(con, "HR_ArbeitsortAbweichungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, whereId: eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteArbeitsortAbweichungAsync(int id)
        {
            // Deletes one deviation by id within the firm.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_ArbeitsortAbweichungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== SchichtVorlagen =====

        public async Task<List<HrSchichtVorlage>> GetSchichtVorlagenAsync()
        {
            var list = new List<HrSchichtVorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Returns only templates with aktiv = 1, ordered by sort_order and then name;
            // templates deactivated by DeleteSchichtVorlageAsync drop out here.
            cmd.CommandText = "SELECT * FROM dbo.HR_SchichtVorlagen WHERE firma_id = @firma_id AND aktiv = 1 ORDER BY sort_order, name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrSchichtVorlage>(r));
            return list;
        }

        public async Task<HrSchichtVorlage> AddSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            var ctx = GetCtx();
            // Firm and both timestamps are stamped before the insert.
            vorlage.Firma_Id = ctx.firma_id;
            vorlage.ErstelltAm = DateTime.Now;
            vorlage.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrSchichtVorlage>(con, "HR_SchichtVorlagen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx);
            var val = await cmd.ExecuteScalarAsync();
            vorlage.Id = Convert.ToInt32(val);
            return vorlage;
        }

        public async Task<HrSchichtVorlage> UpdateSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed before the update.
            vorlage.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrSchichtVorlage>(con, "HR_SchichtVorlagen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx, whereId: vorlage.Id);
            await cmd.ExecuteNonQueryAsync();
            return vorlage;
        }

        public async Task DeleteSchichtVorlageAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Removes no row: the template is marked inactive, and geaendert_am takes the server's
            // GETDATE() rather than the client clock used elsewhere.
            cmd.CommandText = "UPDATE dbo.HR_SchichtVorlagen SET aktiv = 0, geaendert_am = GETDATE() WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<Dictionary<string, int>> GetSchichtVerwendungAsync()
        {
            // Keys compare ignoring case, so a lookup by shift name matches regardless of letter
            // case.
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Counts week-plan rows per schicht name, leaving out NULL, the empty string and the
            // dash placeholder.
            cmd.CommandText = @"SELECT schicht, COUNT(*) AS cnt FROM dbo.HR_Wochenplan
                WHERE firma_id = @firma_id AND schicht IS NOT NULL AND schicht <> '' AND schicht <> N'—'
                GROUP BY schicht;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var schicht = r.GetString(0);
                // The indexer assigns rather than adds, so if two returned names differ only in
                // case, the last one read sets the count for the shared key.
                dict[schicht] = r.GetInt32(1);
            }
            return dict;
        }

        // ===== Alle Wochenpläne + Schicht-Zuweisungen (Monatsplaner) =====

        public async Task<List<HrWochenplan>> GetAlleWochenplaeneAsync()
        {
            var list = new List<HrWochenplan>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Returns every week plan of the firm, ordered by mitarbeiter_id, woche and wochentag.
            cmd.CommandText = "SELECT * FROM dbo.HR_Wochenplan WHERE firma_id = @firma_id ORDER BY mitarbeiter_id, woche, wochentag;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrWochenplan>(r));
            return list;
        }

        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByRangeAsync(DateTime von, DateTime bis)
        {
            var list = new List<HrSchichtZuweisung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Both bounds are midnight values and inclusive, so a datum carrying a time on the bis
            // day falls outside.
            cmd.CommandText = @"SELECT * FROM dbo.HR_SchichtZuweisungen
                WHERE firma_id = @firma_id AND datum >= @von AND datum <= @bis
                ORDER BY datum, mitarbeiter_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrSchichtZuweisung>(r));
            return list;
        }

        public async Task<List<HrSchichtZuweisung>> GetMaschinenBesetzungenAsync()
        {
            var list = new List<HrSchichtZuweisung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Returns every assignment with a maschine_id set, with no date limit.
            cmd.CommandText = @"SELECT * FROM dbo.HR_SchichtZuweisungen
                WHERE firma_id = @firma_id AND maschine_id IS NOT NULL
                ORDER BY datum, mitarbeiter_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrSchichtZuweisung>(r));
            return list;
        }

        // ===== Schicht-Zuweisungen (einzelne Tag-Plaene) =====

        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByMitarbeiterAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            var list = new List<HrSchichtZuweisung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Returns one employee's assignments with the same inclusive midnight bounds as the
            // range query, ordered by datum.
            cmd.CommandText = @"SELECT * FROM dbo.HR_SchichtZuweisungen
                WHERE firma_id = @firma_id AND mitarbeiter_id = @ma AND datum >= @von AND datum <= @bis
                ORDER BY datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@ma", mitarbeiterId);
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrSchichtZuweisung>(r));
            return list;
        }

        public async Task<HrSchichtZuweisung> AddSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            var ctx = GetCtx();
            // Firm and both timestamps are stamped before the insert.
            zuweisung.Firma_Id = ctx.firma_id;
            zuweisung.ErstelltAm = DateTime.Now;
            zuweisung.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrSchichtZuweisung>(con, "HR_SchichtZuweisungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zuweisung, ctx);
            var val = await cmd.ExecuteScalarAsync();
            zuweisung.Id = Convert.ToInt32(val);
            return zuweisung;
        }

        public async Task<HrSchichtZuweisung> UpdateSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            var ctx = GetCtx();
            // GeaendertAm is refreshed before the update.
            zuweisung.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrSchichtZuweisung>(con, "HR_SchichtZuweisungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zuweisung, ctx, whereId: zuweisung.Id);
            await cmd.ExecuteNonQueryAsync();
            return zuweisung;
        }

        public async Task DeleteSchichtZuweisungAsync(int id)
        {
            // Deletes one assignment by id within the firm.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_SchichtZuweisungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllSchichtZuweisungenAsync()
        {
            // Deletes every assignment of the firm in one statement.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_SchichtZuweisungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ===== Plan-Aenderungsprotokoll =====

        public async Task<List<HrPlanAenderung>> GetPlanAenderungenAsync(int max = 200)
        {
            var list = new List<HrPlanAenderung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // TOP (@max) takes the row limit as a parameter; with the default of 200, the newest
            // 200 changes come back.
            cmd.CommandText = @"SELECT TOP (@max) * FROM dbo.HR_PlanAenderungen
                WHERE firma_id = @firma_id ORDER BY geaendert_am DESC;";
            cmd.Parameters.AddWithValue("@max", max);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<HrPlanAenderung>(r));
            return list;
        }

        public async Task<HrPlanAenderung> AddPlanAenderungAsync(HrPlanAenderung eintrag)
        {
            var ctx = GetCtx();
            // Firm and change time come from this call; no user is stamped on the entry.
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrPlanAenderung>(con, "HR_PlanAenderungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var val = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(val);
            return eintrag;
        }

        internal static string DeleteIfTableExists(string tabelle) =>
            $"IF OBJECT_ID(N'dbo.{tabelle}', N'U') IS NOT NULL DELETE FROM dbo.{tabelle} WHERE firma_id = @firma_id";
    }
}
