/*
 * Reads and writes rows of the dbo.Logger table, scoped to the company id returned by a provider
 * delegate at each call. Both read methods open their own connection, map every row through
 * SqlModelMapper and return them newest first as an ObservableCollection. AddLogAsync stamps the
 * entry from GetCtx, shortens its strings and inserts it through a plan from
 * SqlAutoCommandBuilder. On a truncation error it shortens harder and retries once, and it
 * swallows every other insert failure.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlLoggerRepository : ILoggerRepository
    {
        /// <summary>
        /// The delegates are invoked on each use rather than at construction, so every query sees
        /// the company and user current at that moment.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlLoggerRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Only the user id is checked: a null or empty Guid throws, while the company id is passed
        /// through unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();

            var userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<ObservableCollection<LoggerModel>> GetLogsAsync()
        {
            var list = new List<LoggerModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.Logger
WHERE firma_id = @firma_id
ORDER BY Id DESC;
";
            // Reads do not go through GetCtx, so listing logs needs a company id but no user id.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LoggerModel>(r));

            return new ObservableCollection<LoggerModel>(list);
        }

        public async Task<ObservableCollection<LoggerModel>> GetLogsAsync(string modul, int objektId)
        {
            var list = new List<LoggerModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.Logger
WHERE firma_id = @firma_id
  AND Modul = @modul
  AND objekt_id = @objekt_id
ORDER BY id DESC;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // A null module is sent as DBNull; because SQL equality with NULL is never true, such
            // a call returns no rows.
            cmd.Parameters.AddWithValue("@modul", (object?)modul ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@objekt_id", objektId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LoggerModel>(r));

            return new ObservableCollection<LoggerModel>(list);
        }

        public async Task<LoggerModel> AddLogAsync(LoggerModel log)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));

            var ctx = GetCtx();

            // defensiv setzen (falls Caller leer liefert)
            log.FirmaID = ctx.firma_id;
            // The company id is always overwritten from the context, but the caller's user id is
            // kept unless it is Guid.Empty.
            if (log.UserID == Guid.Empty)
                log.UserID = ctx.UserId;

            // Logging soll nie UI risken: wir kappen NVARCHAR-Längen
            ApplyLengthCaps(log, maxBeschreibung: 1000, maxKurz: 200);

            // 1. Versuch – normal
            try
            {
                // First pass uses caps of 1000 and 200 characters; a 1500-character Beschreibung
                // is sent as 1000 characters.
                await ExecuteInsertAsync(log, ctx);
            }
            catch (SqlException ex) when (IsTruncationError(ex))
            {
                // 2. Versuch – aggressiv kürzen
                ApplyLengthCaps(log, maxBeschreibung: 200, maxKurz: 80);

                try
                {
                    // Second pass after caps of 200 and 80, so that same Beschreibung is cut to
                    // 200; if this also fails, the entry is not stored.
                    await ExecuteInsertAsync(log, ctx);
                }
                catch
                {
                    // Logging ist sekundär → niemals werfen
                }
            }
            catch
            {
                // Logging ist sekundär → niemals werfen
            }

            // The caller gets its own instance back, mutated: strings may be shortened, and ID is
            // set only if an insert returned a parseable integer.
            return log;
        }

        private async Task ExecuteInsertAsync(
            LoggerModel log,
            SqlAutoCommandBuilder.SqlRepoContext ctx)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            // The insert plan is built for every call against the freshly opened connection, with
            // no columns excluded.
            var plan = await _builder.BuildInsertAsync<LoggerModel>(
                con,
                "Logger",
                excludeColumns: null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, log, ctx);

            // The first column of the first result row is taken as the new id; a null result or a
            // value whose text is not an integer leaves log.ID unchanged.
            var scalar = await cmd.ExecuteScalarAsync();
            if (scalar != null && int.TryParse(scalar.ToString(), out var newId))
                log.ID = newId;
        }

        /// <summary>
        /// Caps are applied in place and only to strings longer than the limit; null or empty
        /// values are left alone, and Modul, Aktion and Icon share the shorter limit.
        /// </summary>
        private static void ApplyLengthCaps(
            LoggerModel log,
            int maxBeschreibung,
            int maxKurz)
        {
            if (!string.IsNullOrEmpty(log.Beschreibung) &&
                log.Beschreibung.Length > maxBeschreibung)
            {
                log.Beschreibung = log.Beschreibung.Substring(0, maxBeschreibung);
            }

            if (!string.IsNullOrEmpty(log.Modul) &&
                log.Modul.Length > maxKurz)
            {
                log.Modul = log.Modul.Substring(0, maxKurz);
            }

            if (!string.IsNullOrEmpty(log.Aktion) &&
                log.Aktion.Length > maxKurz)
            {
                log.Aktion = log.Aktion.Substring(0, maxKurz);
            }

            if (!string.IsNullOrEmpty(log.Icon) &&
                log.Icon.Length > maxKurz)
            {
                log.Icon = log.Icon.Substring(0, maxKurz);
            }
        }

        private static bool IsTruncationError(SqlException ex)
        {
            // One matching error anywhere in the collection is enough to count the exception as a
            // truncation.
            foreach (SqlError err in ex.Errors)
            {
                // 8152 = String or binary data would be truncated
                // 2628 = String or binary data would be truncated in table
                if (err.Number == 8152 || err.Number == 2628)
                    return true;
            }

            return false;
        }
    }
}
