/*
 * Stores and loads one company's HR data in SQL Server tables under dbo. The data covers
 * employees, time bookings, breaks, absences, approvals, monthly balances, field work, documents,
 * field templates, property, qualifications, remarks, work-location settings, weekly plans and
 * shift planning. Every statement binds @firma_id from the firm-id provider, so a call only sees
 * and changes rows of the company that provider returns at that moment. Reads and deletes run
 * hand-written SQL and map each row through SqlModelMapper.Map; inserts and updates first call
 * GetCtx, which also needs a user id, and then let the shared SqlAutoCommandBuilder supply the SQL
 * and parameters. Each method opens and disposes its own connection, and only the multi-table
 * deletes use a transaction, which is rolled back and rethrown on any failure.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Hr;
using Enums = BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Vollstaendige IHrRepository-Implementierung via direktem SQL (v28.17).
    ///
    /// Standard-HR-Dialekt:
    ///   - Primär-/Foreign-Keys liegen als <c>[id]</c>, <c>[firma_id]</c>, <c>[mitarbeiter_id]</c> vor.
    /// </summary>
    public class SqlHrRepository : IHrRepository
    {
        /// <summary>
        /// Called anew by every method, which wraps the result in a using declaration and disposes
        /// it at the end of the call, so each call should receive its own connection rather than a
        /// shared one.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated on every call instead of once in the constructor, so a change of the current
        /// company takes effect with the next repository call. The value is used as returned;
        /// nothing here checks it for zero or negative numbers.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only read through GetCtx, that is by inserts, updates and the Save methods; reads and
        /// deletes never consult it and therefore work without a user.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder instance serves every insert and update of this repository; each call asks
        /// it for a plan with the currently open connection and the target table name.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// All three delegates are required; a null one throws ArgumentNullException here instead
        /// of a NullReferenceException at the first database call.
        /// </summary>
        public SqlHrRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Bundles company and user for the builder's FillParams. A missing user id or Guid.Empty
        /// throws InvalidOperationException, and every write method calls this before opening a
        /// connection, so such a call fails without touching the database. The company id is passed
        /// through unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma = _firmaIdProvider();
            var user = _userIdProvider();
            if (user is null || user.Value == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firma, user.Value);
        }

        internal static string irc(string tabelle)
            => $"IF OBJECT_ID(N'dbo.{tabelle}', N'U') IS NOT NULL DELETE FROM dbo.{tabelle} WHERE firma_id = @firma_id";

        // ====================== Zeitkonto-Korrekturen ======================

        public async Task<List<HrZeitkontoKorrektur>> GetZeitkontoKorrekturenAsync(int mitarbeiterId, DateTime bis)
        {
            // Returns every correction of one employee whose stichtag is on or before the given
            // day. bis is cut to its date, so passing a time of 17:30 compares against midnight of
            // that day. Rows come in stichtag order, with id fixing the order of several
            // corrections on the same day.
            var list = new List<HrZeitkontoKorrektur>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT * FROM dbo.HR_ZeitkontoKorrekturen
WHERE firma_id=@firma_id AND mitarbeiter_id=@mitarbeiter_id AND stichtag<=@bis
ORDER BY stichtag, id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mitarbeiter_id", mitarbeiterId);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) list.Add(SqlModelMapper.Map<HrZeitkontoKorrektur>(reader));
            return list;
        }

        /// <summary>
        /// Inserts one correction for the current company and returns the same object carrying the
        /// new id. Id is set to 0 before the insert and replaced afterwards; the creation time is
        /// taken in UTC, while the other inserts in this class stamp local time.
        /// </summary>
        public async Task<HrZeitkontoKorrektur> AddZeitkontoKorrekturAsync(HrZeitkontoKorrektur korrektur)
        {
            var ctx = GetCtx();
            korrektur.Id = 0;
            korrektur.Firma_Id = ctx.firma_id;
            korrektur.ErstelltAm = DateTime.UtcNow;
            using var con = _connectionFactory();
            await con.OpenAsync();
            // The plan depends only on the entity type and table name passed here; the company and
            // user from ctx enter later through FillParams.
            var plan = await _builder.BuildInsertAsync<HrZeitkontoKorrektur>(con, "HR_ZeitkontoKorrekturen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, korrektur, ctx);
            // The plan's SQL yields the generated key as a scalar. Convert.ToInt32 turns null into
            // 0 and throws InvalidCastException on DBNull, so a plan that returns nothing leaves
            // the object with Id 0.
            var idObj = await cmd.ExecuteScalarAsync();
            korrektur.Id = Convert.ToInt32(idObj);
            return korrektur;
        }

        // ====================== Mitarbeiter ======================

        public async Task<ObservableCollection<Mitarbeiter>> GetMitarbeiterAsync()
        {
            // Loads all employees of the current company sorted by last name, then first name, and
            // hands them back as an ObservableCollection, which raises change notifications on
            // later adds and removes.
            var list = new List<Mitarbeiter>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Mitarbeiter WHERE firma_id = @firma_id ORDER BY Nachname, Vorname;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<Mitarbeiter>(r));
            return new ObservableCollection<Mitarbeiter>(list);
        }

        /// <summary>
        /// Returns null when the id does not exist or belongs to another company, because the
        /// firma_id filter hides rows of other companies. TOP 1 limits the read to one mapped row.
        /// </summary>
        public async Task<Mitarbeiter?> GetMitarbeiterByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.HR_Mitarbeiter WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<Mitarbeiter>(r) : null;
        }

        /// <summary>
        /// Company, creating user and both timestamps come from the context and the local clock and
        /// overwrite whatever the caller set. The new key is written back into m.Id and the same
        /// instance is returned.
        /// </summary>
        public async Task<Mitarbeiter> AddMitarbeiterAsync(Mitarbeiter m)
        {
            var ctx = GetCtx();
            m.Firma_Id = ctx.firma_id;
            m.User_Id = ctx.UserId;
            m.ErstelltAm = DateTime.Now;
            m.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<Mitarbeiter>(con, "HR_Mitarbeiter");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            m.Id = Convert.ToInt32(idObj);
            return m;
        }

        /// <summary>
        /// Only GeaendertAm is refreshed before the update; m.Id is passed to FillParams as the key
        /// value. The affected-row count is discarded, so an id that matches no row of the company
        /// returns normally with m unchanged apart from the timestamp.
        /// </summary>
        public async Task<Mitarbeiter> UpdateMitarbeiterAsync(Mitarbeiter m)
        {
            var ctx = GetCtx();
            m.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<Mitarbeiter>(con, "HR_Mitarbeiter", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, m, ctx, m.Id);
            await cmd.ExecuteNonQueryAsync();
            return m;
        }

        /// <summary>
        /// Removes one employee and every dependent row of that employee in a single transaction:
        /// first the child tables, then the superior references of other employees, then the
        /// employee row itself. If any statement throws, all earlier deletes are rolled back and
        /// the exception propagates, so the employee is either fully gone or untouched.
        /// </summary>
        public async Task DeleteMitarbeiterAsync(int id)
        {
            // Read once, so every statement of the transaction runs against the same company even
            // if the provider would return another value during the loop.
            int firmaId = _firmaIdProvider();
            // Each entry names a table that is filtered by mitarbeiter_id. The names are fixed
            // here and spliced into the SQL text. HR_DokumentFeldVorlagen rows with mitarbeiter_id
            // NULL never satisfy mitarbeiter_id = @id, so company-wide templates survive.
            var childDeletes = new[]
            {
                "HR_DokumentFeldAusblendungen",
                "HR_DokumentFeldVorlagen",
                "HR_ArbeitsortAbweichungen",
                "HR_Wochenplan",
                "HR_ArbeitsortEinstellungen",
                "HR_MitarbeiterBemerkungen",
                "HR_MitarbeiterQualifikationen",
                "HR_MitarbeiterEigentum",
                "HR_MitarbeiterDokumente",
                "HR_Aussendienst",
                "HR_AenderungsProtokoll",
                "HR_Monatssaldo",
                "HR_Abwesenheiten",
                "HR_Genehmigungen",
                "HR_Pausen",
                "HR_Zeitbuchungen",
                "HR_ZeitkontoKorrekturen",
                "HR_SchichtZuweisungen",
            };

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();
            try
            {
                foreach (var sql in childDeletes)
                {
                    // Every command is bound to tx explicitly; SqlClient rejects a command without
                    // its transaction on a connection that has one open.
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    // The OBJECT_ID guard makes a table that does not exist in this database a
                    // no-op; without it the missing table would raise an error and roll back the
                    // whole delete.
                    cmd.CommandText = $"IF OBJECT_ID(N'dbo.{sql}', N'U') IS NOT NULL " +
                                      $"DELETE FROM dbo.{sql} WHERE mitarbeiter_id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Clears the superior link of everyone who reports to this employee, so no
                    // remaining row in HR_Mitarbeiter points at the id removed in the next step.
                    cmd.CommandText = "UPDATE dbo.HR_Mitarbeiter SET vorgesetzter_id = NULL " +
                                      "WHERE vorgesetzter_id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }

                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Runs last, after all rows that reference this employee are gone; an id that
                    // does not exist simply deletes nothing and the transaction still commits.
                    cmd.CommandText = "DELETE FROM dbo.HR_Mitarbeiter WHERE id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
            }
            catch
            {
                // Rolls back the child deletes already executed; throw; then rethrows the original
                // exception with its stack trace.
                await tx.RollbackAsync();
                throw;
            }
        }

        public async Task DeleteAllMitarbeiterAsync()
        {
            // Wipes every employee of the current company together with all their data, in one
            // transaction. Company-wide templates with mitarbeiter_id NULL stay.
            int firmaId = _firmaIdProvider();
            // Order follows the same rule as the single-employee delete: dependent tables, then
            // superior links, then the employees. The irc statements filter only by firma_id, so
            // they empty those tables for the whole company, including rows tied to no employee,
            // apart from the template rows excluded by the appended mitarbeiter_id IS NOT NULL.
            // The last two statements are unguarded, so HR_Mitarbeiter has to exist. Unlisted
            // tables such as HR_SchichtVorlagen, HR_Einstellungen and HR_PlanAenderungen keep
            // their rows.
            var deletes = new[]
            {
                irc("HR_Pausen"),
                irc("HR_Zeitbuchungen"),
                irc("HR_ZeitkontoKorrekturen"),
                irc("HR_SchichtZuweisungen"),
                irc("HR_Genehmigungen"),
                irc("HR_Abwesenheiten"),
                irc("HR_Monatssaldo"),
                irc("HR_AenderungsProtokoll"),
                irc("HR_Aussendienst"),
                irc("HR_MitarbeiterDokumente"),
                irc("HR_MitarbeiterEigentum"),
                irc("HR_MitarbeiterQualifikationen"),
                irc("HR_MitarbeiterBemerkungen"),
                irc("HR_DokumentFeldAusblendungen"),
                irc("HR_DokumentFeldVorlagen") + " AND mitarbeiter_id IS NOT NULL",
                irc("HR_ArbeitsortAbweichungen"),
                irc("HR_Wochenplan"),
                irc("HR_ArbeitsortEinstellungen"),
                "UPDATE dbo.HR_Mitarbeiter SET vorgesetzter_id = NULL WHERE firma_id = @firma_id",
                "DELETE FROM dbo.HR_Mitarbeiter WHERE firma_id = @firma_id",
            };

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();
            try
            {
                foreach (var sql in deletes)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = sql;
                    // Every statement in the list refers only to @firma_id, so one parameter per
                    // command covers all of them.
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    await cmd.ExecuteNonQueryAsync();
                }

                await tx.CommitAsync();
            }
            catch
            {
                // Any failing statement undoes the whole wipe, including the deletes that already
                // ran in earlier loop iterations.
                await tx.RollbackAsync();
                throw;
            }
        }

        // ====================== Zeitbuchungen ======================

        public async Task<List<HrZeitbuchung>> GetZeitbuchungenAsync(int mitarbeiterId, DateTime datum)
        {
            // CAST(datum AS DATE) drops the time stored in the column and datum.Date drops it from
            // the argument, so every booking on that calendar day matches whatever its time. Rows
            // come in zeitpunkt order within the day.
            var list = new List<HrZeitbuchung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Zeitbuchungen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND CAST(datum AS DATE) = @datum
ORDER BY zeitpunkt;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@datum", datum.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrZeitbuchung>(r));
            return list;
        }

        public async Task<List<HrZeitbuchung>> GetZeitbuchungenByRangeAsync(DateTime von, DateTime bis)
        {
            // Both bounds are inclusive whole days: a von at 14:00 and a bis at 09:00 still cover
            // the complete first and last day, because both sides are compared as dates. A von
            // after bis yields an empty list. Rows are grouped by employee and ordered by time
            // within each employee.
            var list = new List<HrZeitbuchung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Zeitbuchungen
WHERE firma_id = @firma_id AND CAST(datum AS DATE) BETWEEN @von AND @bis
ORDER BY mitarbeiter_id, zeitpunkt;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrZeitbuchung>(r));
            return list;
        }

        /// <summary>
        /// Company, creating user (ErstelltVon) and local creation time come from the context and
        /// overwrite the caller's values; without a user id GetCtx throws before any SQL runs.
        /// </summary>
        public async Task<HrZeitbuchung> AddZeitbuchungAsync(HrZeitbuchung buchung)
        {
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
            var idObj = await cmd.ExecuteScalarAsync();
            buchung.Id = Convert.ToInt32(idObj);
            return buchung;
        }

        /// <summary>
        /// No timestamp is touched before this update; the booking goes to the builder as the
        /// caller left it, with buchung.Id as the key value. A missing row is not reported.
        /// </summary>
        public async Task<HrZeitbuchung> UpdateZeitbuchungAsync(HrZeitbuchung buchung)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrZeitbuchung>(con, "HR_Zeitbuchungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, buchung, ctx, buchung.Id);
            await cmd.ExecuteNonQueryAsync();
            return buchung;
        }

        public async Task DeleteZeitbuchungAsync(int id)
        {
            // Deletes only a booking of the current company; an unknown id or one of another
            // company deletes nothing and raises no error. Breaks in HR_Pausen are not touched.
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
            // Empties HR_Pausen for the current company in one statement, without a transaction
            // and without checking for a user.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Pausen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllZeitbuchungenAsync()
        {
            // Leaves HR_Pausen untouched; ResetAllStempeldatenAsync removes breaks and bookings
            // together.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Zeitbuchungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task ResetAllStempeldatenAsync()
        {
            // Runs the two company-wide deletes of breaks and bookings in one transaction, breaks
            // first, so both tables are emptied together or, on failure, neither is.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();
            try
            {
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM dbo.HR_Pausen WHERE firma_id = @firma_id;";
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

                await tx.CommitAsync();
            }
            catch
            {
                // A failure in the second delete also restores the breaks removed by the first.
                await tx.RollbackAsync();
                throw;
            }
        }

        public async Task DeleteAllMonatssaldenAsync()
        {
            // Removes every monthly balance of the company for all employees, years and months.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Monatssaldo WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllGenehmigungenAsync()
        {
            // Removes approvals of every type and status, including those that point at absences;
            // the absences themselves stay.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Genehmigungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAllAenderungsProtokollAsync()
        {
            // Empties the change log of the whole company in one statement; no log entry about
            // this deletion is written.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_AenderungsProtokoll WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Pausen ======================

        public async Task<List<HrPause>> GetPausenAsync(int mitarbeiterId, DateTime datum)
        {
            // Same whole-day matching as GetZeitbuchungenAsync, restricted to one employee and
            // ordered by start_zeit.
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
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrPause>(r));
            return list;
        }

        public async Task<List<HrPause>> GetPausenByDateAsync(DateTime datum)
        {
            // Returns the breaks of all employees on one day ordered only by start_zeit, so rows
            // of different employees interleave.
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
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrPause>(r));
            return list;
        }

        public async Task<List<HrPause>> GetPausenByMitarbeiterRangeAsync(int mitarbeiterId,
            DateTime von, DateTime bis)
        {
            // Inclusive whole-day range for one employee; ordering by datum before start_zeit
            // keeps each day's breaks together and chronological.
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
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrPause>(r));
            return list;
        }

        /// <summary>
        /// Inserts a break. When the insert throws a SqlException whose number
        /// DbUniqueViolation.IstSqlNummer accepts, the method instead returns the newest break of
        /// that employee that still has no ende_zeit, and rethrows the original exception if there
        /// is none. In that fallback the result is a freshly mapped row rather than the argument,
        /// and pause.Id keeps its previous value.
        /// </summary>
        public async Task<HrPause> AddPauseAsync(HrPause pause)
        {
            var ctx = GetCtx();
            pause.Firma_Id = ctx.firma_id;
            pause.ErstelltAm = DateTime.Now;
            try
            {
                using var con = _connectionFactory();
                await con.OpenAsync();
                var plan = await _builder.BuildInsertAsync<HrPause>(con, "HR_Pausen");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, pause, ctx);
                var idObj = await cmd.ExecuteScalarAsync();
                pause.Id = Convert.ToInt32(idObj);
                return pause;
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                // A new connection is opened because the one created in the try block was disposed
                // when control left that block.
                using var con = _connectionFactory();
                await con.OpenAsync();
                using var cmd = con.CreateCommand();
                // Sorting by start_zeit descending and then id descending picks the most recent
                // open break; id decides between breaks with the same start.
                cmd.CommandText =
                    "SELECT TOP 1 * FROM dbo.HR_Pausen WHERE firma_id = @f AND mitarbeiter_id = @m AND ende_zeit IS NULL ORDER BY start_zeit DESC, id DESC;";
                // Uses pause.Firma_Id, which was set from the context before the try, so the
                // lookup stays within the current company.
                cmd.Parameters.AddWithValue("@f", pause.Firma_Id);
                cmd.Parameters.AddWithValue("@m", pause.MitarbeiterId);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync()) return SqlModelMapper.Map<HrPause>(r);
                // Rethrows the caught unique violation unchanged when no open break exists to
                // return instead.
                throw;
            }
        }

        public async Task<HrPause> UpdatePauseAsync(HrPause pause)
        {
            // Like UpdateZeitbuchungAsync, no timestamp is set; pause.Id selects the row and the
            // affected-row count is ignored.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrPause>(con, "HR_Pausen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, pause, ctx, pause.Id);
            await cmd.ExecuteNonQueryAsync();
            return pause;
        }

        public async Task DeletePauseAsync(int id)
        {
            // Deletes one break of the current company; an id of another company or an unknown id
            // is silently ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Pausen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Abwesenheiten ======================

        public async Task<ObservableCollection<HrAbwesenheit>> GetAbwesenheitenAsync()
        {
            // All absences of the company, latest start first, returned as an
            // ObservableCollection.
            var list = new List<HrAbwesenheit>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Abwesenheiten WHERE firma_id = @firma_id ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAbwesenheit>(r));
            return new ObservableCollection<HrAbwesenheit>(list);
        }

        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByMitarbeiterAsync(int mitarbeiterId)
        {
            // One employee's absences, latest start first; an unknown employee id gives an empty
            // list.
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
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAbwesenheit>(r));
            return list;
        }

        public async Task<List<HrAbwesenheit>> GetAbwesenheitenByRangeAsync(DateTime von, DateTime bis)
        {
            // Overlap test: an absence is returned when it starts on or before bis and ends on or
            // after von. With a window from day 10 to day 12, absences from day 5 to 10 and from
            // day 12 to 20 are included, one ending on day 9 is not. The bounds are passed as
            // midnight values and compared against the columns as stored.
            var list = new List<HrAbwesenheit>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Abwesenheiten
WHERE firma_id = @firma_id AND von_datum <= @bis AND bis_datum >= @von
ORDER BY von_datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAbwesenheit>(r));
            return list;
        }

        public async Task<HrAbwesenheit> AddAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            // Company and both timestamps are set from the context and local clock; the method
            // writes only HR_Abwesenheiten and creates no approval row.
            var ctx = GetCtx();
            abwesenheit.Firma_Id = ctx.firma_id;
            abwesenheit.ErstelltAm = DateTime.Now;
            abwesenheit.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrAbwesenheit>(con, "HR_Abwesenheiten");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abwesenheit, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            abwesenheit.Id = Convert.ToInt32(idObj);
            return abwesenheit;
        }

        public async Task<HrAbwesenheit> UpdateAbwesenheitAsync(HrAbwesenheit abwesenheit)
        {
            // Refreshes GeaendertAm and updates by abwesenheit.Id; approvals that reference this
            // absence are left as they are.
            var ctx = GetCtx();
            abwesenheit.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrAbwesenheit>(con, "HR_Abwesenheiten", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, abwesenheit, ctx, abwesenheit.Id);
            await cmd.ExecuteNonQueryAsync();
            return abwesenheit;
        }

        public async Task DeleteAbwesenheitAsync(int id)
        {
            // Removes only the absence row; approvals referencing it stay unless
            // DeleteGenehmigungenByReferenzAsync is called as well.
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
            // Empties HR_Abwesenheiten for the company; approvals in HR_Genehmigungen that
            // referenced these absences are kept.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Abwesenheiten WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAbwesenheitenByArtAsync(
            IReadOnlyCollection<Enums.AbwesenheitArt> arten)
        {
            // Null or empty input returns before a connection is opened; an empty list would
            // otherwise produce IN (), which is invalid SQL.
            if (arten is null || arten.Count == 0) return;
            // One named parameter per kind keeps the values out of the SQL text: two kinds give
            // @art0 and @art1 and the clause IN (@art0, @art1). A kind listed twice only adds a
            // duplicate value, which IN tolerates.
            var paramNamen = new List<string>();
            var werte = new List<int>();
            int i = 0;
            foreach (var art in arten)
            {
                paramNamen.Add("@art" + i);
                werte.Add((int)art);
                i++;
            }
            // The same clause is used in both statements below, so both match exactly the same set
            // of kinds.
            var inClause = string.Join(", ", paramNamen);

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Approvals are deleted first because their subquery finds the affected absence ids by
            // kind; after the absences are gone it would find nothing. Only approvals whose typ is
            // the absence approval type and whose referenz_id points at a matching absence go.
            // Both statements run in one batch without an explicit transaction, so if the second
            // fails the first stays committed.
            cmd.CommandText = $@"
DELETE FROM dbo.HR_Genehmigungen
WHERE firma_id = @firma_id
  AND typ = @typ
  AND referenz_id IN (
      SELECT id FROM dbo.HR_Abwesenheiten
      WHERE firma_id = @firma_id AND art IN ({inClause}));
DELETE FROM dbo.HR_Abwesenheiten
WHERE firma_id = @firma_id AND art IN ({inClause});";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // typ is compared against the integer value of GenehmigungsTyp.Abwesenheit, so
            // approvals of other types with the same referenz_id stay.
            cmd.Parameters.AddWithValue("@typ", (int)Enums.GenehmigungsTyp.Abwesenheit);
            for (int j = 0; j < paramNamen.Count; j++)
                cmd.Parameters.AddWithValue(paramNamen[j], werte[j]);
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Protokoll ======================

        public async Task<List<HrAenderungsProtokoll>> GetProtokollAsync(int mitarbeiterId)
        {
            // One employee's change log, newest change first.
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
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAenderungsProtokoll>(r));
            return list;
        }

        public async Task<HrAenderungsProtokoll> AddProtokollAsync(HrAenderungsProtokoll eintrag)
        {
            // Author and time of the entry always come from the context and the local clock,
            // overwriting what the caller set.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.GeaendertVon = ctx.UserId;
            eintrag.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrAenderungsProtokoll>(con, "HR_AenderungsProtokoll");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        // ====================== Genehmigungen ======================

        public async Task<List<HrGenehmigung>> GetGenehmigungenAsync()
        {
            // All approvals of the company, newest first by erstellt_am.
            var list = new List<HrGenehmigung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Genehmigungen WHERE firma_id = @firma_id ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrGenehmigung>(r));
            return list;
        }

        public async Task<List<HrGenehmigung>> GetOffeneGenehmigungenAsync()
        {
            var list = new List<HrGenehmigung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Only rows with status 0 are returned, newest first; the number is written into the
            // SQL rather than bound as a parameter.
            cmd.CommandText = "SELECT * FROM dbo.HR_Genehmigungen WHERE firma_id = @firma_id AND status = 0 ORDER BY erstellt_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrGenehmigung>(r));
            return list;
        }

        public async Task<List<HrGenehmigung>> GetGenehmigungenByMitarbeiterAsync(int mitarbeiterId)
        {
            // One employee's approvals of every type and status, newest first.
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
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrGenehmigung>(r));
            return list;
        }

        public async Task<HrGenehmigung> AddGenehmigungAsync(HrGenehmigung genehmigung)
        {
            // Company and local creation time are stamped; status, type and reference come from
            // the caller unchanged.
            var ctx = GetCtx();
            genehmigung.Firma_Id = ctx.firma_id;
            genehmigung.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrGenehmigung>(con, "HR_Genehmigungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, genehmigung, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            genehmigung.Id = Convert.ToInt32(idObj);
            return genehmigung;
        }

        public async Task<HrGenehmigung> UpdateGenehmigungAsync(HrGenehmigung genehmigung)
        {
            // No timestamp is set; genehmigung.Id selects the row and a missing row is not
            // reported.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrGenehmigung>(con, "HR_Genehmigungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, genehmigung, ctx, genehmigung.Id);
            await cmd.ExecuteNonQueryAsync();
            return genehmigung;
        }

        public async Task DeleteGenehmigungAsync(int id)
        {
            // Deletes one approval of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Genehmigungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteGenehmigungenByReferenzAsync(int referenzId, Enums.GenehmigungsTyp typ)
        {
            // Removes every approval of the given type that points at referenzId; because typ is
            // part of the filter, approvals of other types with the same reference number are
            // kept.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "DELETE FROM dbo.HR_Genehmigungen WHERE referenz_id = @referenz_id AND typ = @typ AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@referenz_id", referenzId);
            cmd.Parameters.AddWithValue("@typ", (int)typ);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Einstellungen ======================

        public async Task<HrEinstellungen?> GetHrEinstellungenAsync()
        {
            // Reads at most one settings row for the company; null means none has been saved yet.
            // With several rows, TOP 1 without ORDER BY returns any one of them.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.HR_Einstellungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<HrEinstellungen>(r) : null;
        }

        public async Task<HrEinstellungen> SaveHrEinstellungenAsync(HrEinstellungen einstellungen)
        {
            // Upsert by Id: a positive Id updates that row, 0 or a negative Id inserts and writes
            // the new key back. Saving the returned object a second time therefore updates instead
            // of inserting again.
            var ctx = GetCtx();
            einstellungen.Firma_Id = ctx.firma_id;
            einstellungen.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            if (einstellungen.Id > 0)
            {
                var plan = await _builder.BuildUpdateAsync<HrEinstellungen>(con, "HR_Einstellungen", "id", "firma_id");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellungen, ctx, einstellungen.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var plan = await _builder.BuildInsertAsync<HrEinstellungen>(con, "HR_Einstellungen");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellungen, ctx);
                var idObj = await cmd.ExecuteScalarAsync();
                einstellungen.Id = Convert.ToInt32(idObj);
            }
            return einstellungen;
        }

        // ====================== Monatssaldi ======================

        public async Task<List<HrMonatssaldo>> GetMonatssaldenAsync(int mitarbeiterId, int jahr)
        {
            // One employee's balances for a year ordered by month; months without a stored row are
            // simply absent from the list.
            var list = new List<HrMonatssaldo>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Monatssaldo
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND jahr = @jahr
ORDER BY monat;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            cmd.Parameters.AddWithValue("@jahr", jahr);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMonatssaldo>(r));
            return list;
        }

        public async Task<HrMonatssaldo?> GetMonatssaldoAsync(int mitarbeiterId, int jahr, int monat)
        {
            // Returns the single balance of one employee, year and month, or null when none is
            // stored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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
            // Same Id-based upsert as SaveHrEinstellungenAsync; ErstelltAm is set to the current
            // local time on both branches.
            var ctx = GetCtx();
            saldo.Firma_Id = ctx.firma_id;
            saldo.ErstelltAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            if (saldo.Id > 0)
            {
                var plan = await _builder.BuildUpdateAsync<HrMonatssaldo>(con, "HR_Monatssaldo", "id", "firma_id");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, saldo, ctx, saldo.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var plan = await _builder.BuildInsertAsync<HrMonatssaldo>(con, "HR_Monatssaldo");
                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, saldo, ctx);
                var idObj = await cmd.ExecuteScalarAsync();
                saldo.Id = Convert.ToInt32(idObj);
            }
            return saldo;
        }

        public async Task<List<HrMonatssaldo>> GetAllMonatssaldenAsync(int jahr, int monat)
        {
            // Balances of all employees for one month, ordered by employee id; employees without a
            // row for that month do not appear.
            var list = new List<HrMonatssaldo>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Monatssaldo
WHERE firma_id = @firma_id AND jahr = @jahr AND monat = @monat
ORDER BY mitarbeiter_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);
            cmd.Parameters.AddWithValue("@monat", monat);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMonatssaldo>(r));
            return list;
        }

        // ====================== Aussendienst ======================

        public async Task<List<HrAussendienst>> GetAussendienstAsync()
        {
            // All field-work entries of the company, latest start first.
            var list = new List<HrAussendienst>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Aussendienst WHERE firma_id = @firma_id ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAussendienst>(r));
            return list;
        }

        public async Task<List<HrAussendienst>> GetAussendienstByMitarbeiterAsync(int mitarbeiterId)
        {
            // One employee's field-work entries, latest start first.
            var list = new List<HrAussendienst>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Aussendienst WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY von_datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAussendienst>(r));
            return list;
        }

        public async Task<List<HrAussendienst>> GetAussendienstByRangeAsync(DateTime von, DateTime bis)
        {
            // Uses the same overlap test as GetAbwesenheitenByRangeAsync, but the upper bound is
            // moved to the last second of its day.
            var list = new List<HrAussendienst>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.HR_Aussendienst
WHERE firma_id = @firma_id AND von_datum <= @bis AND bis_datum >= @von
ORDER BY von_datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            // bis at 15:00 on day D becomes D 23:59:59, so entries starting at any time on D still
            // overlap; von stays at midnight, so entries ending at any time on von's day are
            // included too.
            cmd.Parameters.AddWithValue("@bis", bis.Date.AddDays(1).AddSeconds(-1));
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrAussendienst>(r));
            return list;
        }

        public async Task<HrAussendienst> AddAussendienstAsync(HrAussendienst eintrag)
        {
            // Company and both timestamps are set from the context and local clock before the
            // insert.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrAussendienst>(con, "HR_Aussendienst");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrAussendienst> UpdateAussendienstAsync(HrAussendienst eintrag)
        {
            // Refreshes GeaendertAm and updates by eintrag.Id.
            var ctx = GetCtx();
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrAussendienst>(con, "HR_Aussendienst", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteAussendienstAsync(int id)
        {
            // Deletes one field-work entry of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Aussendienst WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== MitarbeiterDokumente ======================

        public async Task<List<HrMitarbeiterDokument>> GetMitarbeiterDokumenteAsync(int mitarbeiterId)
        {
            // One employee's documents, most recently uploaded first.
            var list = new List<HrMitarbeiterDokument>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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
            // All documents of the company, grouped by employee and newest upload first within
            // each group.
            var list = new List<HrMitarbeiterDokument>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterDokumente
WHERE firma_id = @firma_id ORDER BY mitarbeiter_id, hochgeladen_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterDokument>(r));
            return list;
        }

        public async Task<HrMitarbeiterDokument> AddMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            // HochgeladenAm is stamped with local time; this entity gets no ErstelltAm here.
            var ctx = GetCtx();
            dok.Firma_Id = ctx.firma_id;
            dok.HochgeladenAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterDokument>(con, "HR_MitarbeiterDokumente");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dok, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            dok.Id = Convert.ToInt32(idObj);
            return dok;
        }

        public async Task<HrMitarbeiterDokument> UpdateMitarbeiterDokumentAsync(HrMitarbeiterDokument dok)
        {
            // No timestamp is set before the update, so HochgeladenAm keeps the value the object
            // carries.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterDokument>(con, "HR_MitarbeiterDokumente", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dok, ctx, dok.Id);
            await cmd.ExecuteNonQueryAsync();
            return dok;
        }

        public async Task DeleteMitarbeiterDokumentAsync(int id)
        {
            // Removes only the database row of the document.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterDokumente WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== DokumentFeldVorlagen ======================

        public async Task<List<HrDokumentFeldVorlage>> GetDokumentFeldVorlagenAsync(int mitarbeiterId)
        {
            var list = new List<HrDokumentFeldVorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Returns the company-wide templates (mitarbeiter_id NULL) plus the employee's own,
            // minus those hidden for this employee in HR_DokumentFeldAusblendungen. A company-wide
            // template hidden for employee 3 is missing from the result for 3 but still listed for
            // every other employee. Ordered by sort_order, then name.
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
            // All templates of the company, company-wide and employee-specific alike, with no
            // regard to hidings.
            var list = new List<HrDokumentFeldVorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT * FROM dbo.HR_DokumentFeldVorlagen
WHERE firma_id = @firma_id ORDER BY sort_order, name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrDokumentFeldVorlage>(r));
            return list;
        }

        public async Task<HrDokumentFeldVorlage?> GetDokumentFeldVorlageByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // No TOP 1 here; if several rows matched, only the first one read is mapped. Null when
            // the id is unknown or belongs to another company.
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
            // Counts every template of the company, company-wide and employee-specific; COUNT(*)
            // always returns one row, so no templates gives 0.
            cmd.CommandText =
                "SELECT COUNT(*) FROM dbo.HR_DokumentFeldVorlagen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            var obj = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(obj);
        }

        public async Task<HrDokumentFeldVorlage> AddDokumentFeldVorlageAsync(HrDokumentFeldVorlage vorlage)
        {
            // Only the company is stamped; the entity gets no timestamps here and mitarbeiter_id
            // stays as the caller set it, NULL meaning a company-wide template.
            var ctx = GetCtx();
            vorlage.Firma_Id = ctx.firma_id;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrDokumentFeldVorlage>(con, "HR_DokumentFeldVorlagen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            vorlage.Id = Convert.ToInt32(idObj);
            return vorlage;
        }

        public async Task DeleteDokumentFeldVorlageAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Hidings in HR_DokumentFeldAusblendungen that refer to this template are not removed
            // by this call.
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
            // Unlike DeleteAllMitarbeiterAsync, this removes company-wide templates too; hidings
            // are left in place.
            cmd.CommandText = "DELETE FROM dbo.HR_DokumentFeldVorlagen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Ausblendungen ======================

        public async Task<HashSet<int>> GetAusgeblendeteDokumentFeldVorlageIdsAsync(int mitarbeiterId)
        {
            // A HashSet collapses duplicate hiding rows into one id each; an employee without
            // hidings gets an empty set.
            var ids = new HashSet<int>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT vorlage_id FROM dbo.HR_DokumentFeldAusblendungen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) ids.Add(r.GetInt32(0));
            return ids;
        }

        /// <summary>
        /// Records that one template is hidden for one employee. The IF NOT EXISTS guard makes a
        /// repeated call a no-op instead of a second row. It writes with raw SQL instead of the
        /// builder and does not call GetCtx, so it needs no user id.
        /// </summary>
        public async Task AddDokumentFeldAusblendungAsync(int mitarbeiterId, int vorlageId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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

        // ====================== Eigentum ======================

        public async Task<List<HrMitarbeiterEigentum>> GetMitarbeiterEigentumAsync(int mitarbeiterId)
        {
            // One employee's property items, most recently issued first, with id as tie-breaker
            // for the same issue date.
            var list = new List<HrMitarbeiterEigentum>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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
            // Company and local creation time are stamped before the insert.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterEigentum>(con, "HR_MitarbeiterEigentum");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrMitarbeiterEigentum> UpdateMitarbeiterEigentumAsync(HrMitarbeiterEigentum eintrag)
        {
            // No timestamp is set; eintrag.Id selects the row to update.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterEigentum>(con, "HR_MitarbeiterEigentum", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteMitarbeiterEigentumAsync(int id)
        {
            // Deletes one property item of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterEigentum WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Qualifikationen ======================

        public async Task<List<HrMitarbeiterQualifikation>> GetMitarbeiterQualifikationenAsync(int mitarbeiterId)
        {
            // One employee's qualifications sorted by category, then title.
            var list = new List<HrMitarbeiterQualifikation>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterQualifikationen
WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY kategorie, titel;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterQualifikation>(r));
            return list;
        }

        public async Task<HrMitarbeiterQualifikation> AddMitarbeiterQualifikationAsync(
            HrMitarbeiterQualifikation eintrag)
        {
            // Company and local creation time are stamped before the insert.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterQualifikation>(con,
                "HR_MitarbeiterQualifikationen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrMitarbeiterQualifikation> UpdateMitarbeiterQualifikationAsync(
            HrMitarbeiterQualifikation eintrag)
        {
            // No timestamp is set; eintrag.Id selects the row to update.
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterQualifikation>(con,
                "HR_MitarbeiterQualifikationen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteMitarbeiterQualifikationAsync(int id)
        {
            // Deletes one qualification of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "DELETE FROM dbo.HR_MitarbeiterQualifikationen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Bemerkungen ======================

        public async Task<List<HrMitarbeiterBemerkung>> GetMitarbeiterBemerkungenAsync(int mitarbeiterId)
        {
            // One employee's remarks, most important first, then most recently changed.
            var list = new List<HrMitarbeiterBemerkung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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
            // All remarks of the company grouped by employee, most important first within each
            // group.
            var list = new List<HrMitarbeiterBemerkung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterBemerkungen
WHERE firma_id = @firma_id ORDER BY mitarbeiter_id, wichtigkeit DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrMitarbeiterBemerkung>(r));
            return list;
        }

        public async Task<HrMitarbeiterBemerkung> AddMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            // Company and both timestamps are set from the context and local clock before the
            // insert.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrMitarbeiterBemerkung>(con, "HR_MitarbeiterBemerkungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrMitarbeiterBemerkung> UpdateMitarbeiterBemerkungAsync(HrMitarbeiterBemerkung eintrag)
        {
            // Refreshes GeaendertAm and updates by eintrag.Id.
            var ctx = GetCtx();
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrMitarbeiterBemerkung>(con, "HR_MitarbeiterBemerkungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteMitarbeiterBemerkungAsync(int id)
        {
            // Deletes one remark of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_MitarbeiterBemerkungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Arbeitsort ======================

        public async Task<HrArbeitsortEinstellung?> GetArbeitsortEinstellungAsync(int mitarbeiterId)
        {
            // Reads at most one work-location setting per employee; null when the employee has
            // none yet.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT TOP 1 * FROM dbo.HR_ArbeitsortEinstellungen WHERE firma_id = @firma_id AND mitarbeiter_id = @mid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<HrArbeitsortEinstellung>(r) : null;
        }

        public async Task<HrArbeitsortEinstellung> AddArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            // Always inserts; there is no Id-based upsert here, so the caller decides between this
            // and UpdateArbeitsortEinstellungAsync.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrArbeitsortEinstellung>(con, "HR_ArbeitsortEinstellungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrArbeitsortEinstellung> UpdateArbeitsortEinstellungAsync(HrArbeitsortEinstellung eintrag)
        {
            var ctx = GetCtx();
            // Refreshes GeaendertAm and updates by eintrag.Id.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrArbeitsortEinstellung>(con, "HR_ArbeitsortEinstellungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task<List<HrWochenplan>> GetWochenplanAsync(int mitarbeiterId)
        {
            // Ordered by wochentag alone, so rows with different woche values for the same weekday
            // end up next to each other.
            var list = new List<HrWochenplan>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                "SELECT * FROM dbo.HR_Wochenplan WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY wochentag;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrWochenplan>(r));
            return list;
        }

        public async Task<HrWochenplan> AddWochenplanAsync(HrWochenplan eintrag)
        {
            // Company and both timestamps are set before the insert.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrWochenplan>(con, "HR_Wochenplan");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrWochenplan> UpdateWochenplanAsync(HrWochenplan eintrag)
        {
            var ctx = GetCtx();
            // Refreshes GeaendertAm and updates by eintrag.Id.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrWochenplan>(con, "HR_Wochenplan", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteWochenplanAsync(int id)
        {
            // Deletes one weekly-plan row of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_Wochenplan WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>v28.31: Alle Abweichungen eines Mitarbeiters (DESC sortiert nach Datum).</summary>
        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenAsync(int mitarbeiterId)
        {
            // Rows that share a datum come back in no fixed order, since datum is the only sort
            // key.
            var list = new List<HrArbeitsortAbweichung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_ArbeitsortAbweichungen WHERE firma_id = @firma_id AND mitarbeiter_id = @mid ORDER BY datum DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrArbeitsortAbweichung>(r));
            return list;
        }

        /// <summary>v28.31: Alle Abweichungen im Datumsbereich (alle Mitarbeiter, ASC nach Datum).</summary>
        public async Task<List<HrArbeitsortAbweichung>> GetArbeitsortAbweichungenByRangeAsync(DateTime von, DateTime bis)
        {
            var list = new List<HrArbeitsortAbweichung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Compares whole days on both sides like the other range reads, so both ends are
            // inclusive regardless of time.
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
            // Company and both timestamps are set before the insert.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.ErstelltAm = DateTime.Now;
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrArbeitsortAbweichung>(con, "HR_ArbeitsortAbweichungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }

        public async Task<HrArbeitsortAbweichung> UpdateArbeitsortAbweichungAsync(HrArbeitsortAbweichung eintrag)
        {
            var ctx = GetCtx();
            // Refreshes GeaendertAm and updates by eintrag.Id.
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrArbeitsortAbweichung>(con, "HR_ArbeitsortAbweichungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx, eintrag.Id);
            await cmd.ExecuteNonQueryAsync();
            return eintrag;
        }

        public async Task DeleteArbeitsortAbweichungAsync(int id)
        {
            // Deletes one deviation of the current company by id; an unknown id is ignored.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_ArbeitsortAbweichungen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // ====================== Schichtplanung ======================

        /// <summary>Alle aktiven Schicht-Vorlagen der Firma, geladen
        /// nach Sortierung.</summary>
        public async Task<List<HrSchichtVorlage>> GetSchichtVorlagenAsync()
        {
            var list = new List<HrSchichtVorlage>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Templates switched off by DeleteSchichtVorlageAsync drop out through aktiv = 1,
            // although their rows remain in the table.
            cmd.CommandText = "SELECT * FROM dbo.HR_SchichtVorlagen WHERE firma_id = @firma_id AND aktiv = 1 ORDER BY sort_order, name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrSchichtVorlage>(r));
            return list;
        }

        public async Task<HrSchichtVorlage> AddSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            // Company and both timestamps are set before the insert; aktiv is taken from the
            // object as given.
            var ctx = GetCtx();
            vorlage.Firma_Id = ctx.firma_id;
            vorlage.ErstelltAm = DateTime.Now;
            vorlage.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrSchichtVorlage>(con, "HR_SchichtVorlagen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            vorlage.Id = Convert.ToInt32(idObj);
            return vorlage;
        }

        public async Task<HrSchichtVorlage> UpdateSchichtVorlageAsync(HrSchichtVorlage vorlage)
        {
            var ctx = GetCtx();
            // Refreshes GeaendertAm and updates by vorlage.Id; an inactive template can be written
            // here like an active one.
            vorlage.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrSchichtVorlage>(con, "HR_SchichtVorlagen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, vorlage, ctx, vorlage.Id);
            await cmd.ExecuteNonQueryAsync();
            return vorlage;
        }

        public async Task DeleteSchichtVorlageAsync(int id)
        {
            // Soft delete: the row stays and only aktiv is cleared, and geaendert_am is taken from
            // the database server's clock through GETDATE(), not from the local clock the other
            // methods use. Weekly-plan rows naming this shift are not touched.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "UPDATE dbo.HR_SchichtVorlagen SET aktiv = 0, geaendert_am = GETDATE() WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<Dictionary<string, int>> GetSchichtVerwendungAsync()
        {
            // Counts weekly-plan rows per shift name, leaving out NULL, empty and the single-dash
            // value. The dictionary ignores case on lookup; if the database groups names that
            // differ only in case separately, the later group read overwrites the earlier count.
            var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT schicht, COUNT(*) AS cnt FROM dbo.HR_Wochenplan
                WHERE firma_id = @firma_id AND schicht IS NOT NULL AND schicht <> '' AND schicht <> N'—'
                GROUP BY schicht;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var name = r.GetString(0);
                dict[name] = r.GetInt32(1);
            }
            return dict;
        }

        /// <summary>Lädt alle Wochenplan-Zeilen einer Firma, sortiert nach
        /// Mitarbeiter, Woche und Wochentag.</summary>
        public async Task<List<HrWochenplan>> GetAlleWochenplaeneAsync()
        {
            // One query for the whole company instead of one GetWochenplanAsync call per employee;
            // sorting by employee, woche and wochentag keeps each employee's plan contiguous.
            var list = new List<HrWochenplan>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT * FROM dbo.HR_Wochenplan WHERE firma_id = @firma_id ORDER BY mitarbeiter_id, woche, wochentag;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrWochenplan>(r));
            return list;
        }

        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByRangeAsync(DateTime von, DateTime bis)
        {
            // Both ends inclusive; unlike the bookings range, datum is compared directly without
            // CAST, against the midnight values of von and bis.
            var list = new List<HrSchichtZuweisung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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

        /// <summary>v28.16: Lädt ALLE HrSchichtZuweisung-Einträge einer
        /// Firma, die eine Maschinen-Besetzung enthalten (MaschineId != NULL).</summary>
        public async Task<List<HrSchichtZuweisung>> GetMaschinenBesetzungenAsync()
        {
            // No date limit: every assignment with a machine, across the whole history, is loaded
            // in one call.
            var list = new List<HrSchichtZuweisung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT * FROM dbo.HR_SchichtZuweisungen
                WHERE firma_id = @firma_id AND maschine_id IS NOT NULL
                ORDER BY datum, mitarbeiter_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrSchichtZuweisung>(r));
            return list;
        }

        public async Task<List<HrSchichtZuweisung>> GetSchichtZuweisungenByMitarbeiterAsync(int mitarbeiterId, DateTime von, DateTime bis)
        {
            // One employee's assignments in the inclusive range, ordered by date.
            var list = new List<HrSchichtZuweisung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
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
            // Company and both timestamps are set before the insert.
            var ctx = GetCtx();
            zuweisung.Firma_Id = ctx.firma_id;
            zuweisung.ErstelltAm = DateTime.Now;
            zuweisung.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrSchichtZuweisung>(con, "HR_SchichtZuweisungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zuweisung, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            zuweisung.Id = Convert.ToInt32(idObj);
            return zuweisung;
        }

        public async Task<HrSchichtZuweisung> UpdateSchichtZuweisungAsync(HrSchichtZuweisung zuweisung)
        {
            var ctx = GetCtx();
            // Refreshes GeaendertAm and updates by zuweisung.Id.
            zuweisung.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<HrSchichtZuweisung>(con, "HR_SchichtZuweisungen", "id", "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zuweisung, ctx, zuweisung.Id);
            await cmd.ExecuteNonQueryAsync();
            return zuweisung;
        }

        public async Task DeleteSchichtZuweisungAsync(int id)
        {
            // Deletes one assignment of the current company by id; an unknown id is ignored.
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
            // Empties HR_SchichtZuweisungen for the company in one statement, machine assignments
            // included.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.HR_SchichtZuweisungen WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<HrPlanAenderung>> GetPlanAenderungenAsync(int max = 200)
        {
            // Returns at most max entries, newest first; the default is 200. TOP takes a bound
            // parameter here, so 0 yields an empty list and a negative value makes the server
            // reject the query.
            var list = new List<HrPlanAenderung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT TOP (@max) * FROM dbo.HR_PlanAenderungen
                WHERE firma_id = @firma_id ORDER BY geaendert_am DESC;";
            cmd.Parameters.AddWithValue("@max", max);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<HrPlanAenderung>(r));
            return list;
        }

        public async Task<HrPlanAenderung> AddPlanAenderungAsync(HrPlanAenderung eintrag)
        {
            // Only GeaendertAm is stamped, from the local clock; the entry gets no creation time
            // here.
            var ctx = GetCtx();
            eintrag.Firma_Id = ctx.firma_id;
            eintrag.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<HrPlanAenderung>(con, "HR_PlanAenderungen");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, eintrag, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            eintrag.Id = Convert.ToInt32(idObj);
            return eintrag;
        }
    }
}
