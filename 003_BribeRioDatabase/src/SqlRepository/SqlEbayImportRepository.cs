/*
 * Stores imported products, imported orders and a per-day import counter in SQL tables, always
 * filtered by the firma id that the supplied delegate returns. Each public method opens its own
 * connection from the factory. Reads filter by firma_id directly. Writes first call GetCtx, which
 * requires a non-empty user id, stamp that context onto the model, and execute insert or update
 * plans from SqlAutoCommandBuilder. Orders are looked up by OrderId before insert and turned into
 * updates when found. The counter methods work on one row per UTC date; IncreaseImportCountAsync
 * hands its open connection to GetLimiterForDateAsync so the read and the write share it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Replacement for EbayImportRepository (Supabase) that stores eBay import products/orders/limiter entries in the app SQL database.
    /// ✅ Uses dynamic SQL from SqlAutoCommandBuilder
    /// ✅ Mapping: SqlModelMapper.Map<T>
    /// ✅ Context ONLY from instance (firmaId delegate + userId delegate)
    /// ✅ GUID scope: one DbConnection per method
    /// ✅ No literal stored procedure names
    /// </summary>
    public class SqlEbayImportRepository : IEbayImportRepository
    {
        /// <summary>
        /// Called once per operation. The caller of this delegate opens and disposes each
        /// connection, except when GetLimiterForDateAsync is given one that is already open.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated anew at every query, so a firma change between calls takes effect on the next
        /// call. It feeds both the WHERE clauses and, through GetCtx, the written models.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only write paths read this, through GetCtx; there a null or Guid.Empty aborts the write
        /// with InvalidOperationException.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder instance serves every method; plans are requested per call against the
        /// currently open connection.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlEbayImportRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            // All three delegates are required, so later code calls them without null checks.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the context that every write plan receives in FillParams. Only the user id is
        /// validated; the firma id is used as returned, including 0.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider() ?? throw new InvalidOperationException(
                "Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            // Guid.Empty passes the null check above, so it is rejected separately with the same
            // message.
            if (userId == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId);
        }

        // -------------------------
        // eBayImportProdukt
        // -------------------------

        public async Task<ObservableCollection<eBayProdukt>> GetEbayImportProdukteAsync()
        {
            // Rows are buffered and then wrapped in a new collection; a firma without rows yields
            // an empty collection, never null.
            var list = new List<eBayProdukt>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // ORDER BY hilft, ist aber optional – hier lassen wir es wie im Supabase-Repo.
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.EbayImportProdukte
WHERE firma_id = @firma_id
ORDER BY ImportDatum DESC;";

            // Reads need no user id, so GetCtx is not called and listing works without a user in
            // context.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<eBayProdukt>(r));

            return new ObservableCollection<eBayProdukt>(list);
        }

        /// <summary>
        /// The returned object is the same instance that was passed in, now carrying context values
        /// and, if possible, the new key.
        /// </summary>
        public async Task<eBayProdukt> AddEbayImportProduktAsync(eBayProdukt produkt)
        {
            if (produkt == null) throw new ArgumentNullException(nameof(produkt));
            var ctx = GetCtx();

            // wie im Supabase-Repo: immer Context überschreiben
            produkt.User_Id = ctx.UserId;
            // Context values overwrite whatever the caller set, so the row is stored under the
            // current firma and user.
            produkt.FirmaID = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<eBayProdukt>(con, "EbayImportProdukte");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, produkt, ctx);

            // The single scalar result is treated as the new key. Convert.ToInt32 turns a null
            // result into 0 and throws on DBNull.
            var keyObj = await cmd.ExecuteScalarAsync();

            // The key is set by reflection, so it lands only if eBayProdukt has a writable int or
            // int? property named exactly ID; otherwise it is silently dropped.
            TrySetIntIfExists(produkt, "ID", Convert.ToInt32(keyObj));

            return produkt;
        }

        /// <summary>
        /// Returns the newest product by ImportDatum, with Id DESC breaking ties between equal
        /// dates; null when the firma has none.
        /// </summary>
        public async Task<eBayProdukt> GetLastEbayImportProduktAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EbayImportProdukte
WHERE firma_id = @firma_id
ORDER BY ImportDatum DESC, Id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<eBayProdukt>(r);

            return null;
        }

        // -------------------------
        // eBayImportOrder
        // -------------------------

        public async Task<ObservableCollection<eBayOrder>> GetEbayImportOrdersAsync()
        {
            var list = new List<eBayOrder>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            _firmaIdProvider();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.EbayImportOrders
WHERE firma_id = @firma_id
ORDER BY Id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());


            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var e = SqlModelMapper.Map<eBayOrder>(r);
                // Rows whose mapped Order is null are skipped, so orders without payload never
                // reach the caller.
                if (e?.Order != null) list.Add(e);
            }

            // Sortierung wie im Supabase-Repo (Order.CreationDate desc)
            var sorted = list
                .Where(x => x?.Order != null)
                .OrderByDescending(x => SafeOrderCreationDate(x))
                .ToList();

            // The SQL Id ordering is replaced by CreationDate descending. Orders with a missing or
            // unconvertible date get DateTime.MinValue and end up last.
            return new ObservableCollection<eBayOrder>(sorted);
        }

        /// <summary>
        /// Acts as an upsert keyed on OrderId within the current firma.
        /// </summary>
        public async Task<eBayOrder> AddEbayImportOrderAsync(eBayOrder order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            var ctx = GetCtx();

            // wie im Supabase-Repo: immer Context überschreiben
            order.User_Id = ctx.UserId;
            order.FirmaID = ctx.firma_id;

            // Duplicate by OrderId (wie im Supabase-Repo)
            var existing = await CheckIfOrderExists(order.OrderId);
            // CheckIfOrderExists returns null for a blank OrderId, so such orders are always
            // inserted as new rows. The lookup opens its own connection before this method opens
            // another one.
            if (existing != null)
            {
                // ID übernehmen & update
                order.ID = existing.ID;
                // The update path returns the passed instance, now holding the ID of the row that
                // was found.
                return await UpdateEbayImportOrderAsync(order);
            }

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<eBayOrder>(con, "EbayImportOrders");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, order, ctx);

            var keyObj = await cmd.ExecuteScalarAsync();
            // Unlike products, the ID is assigned directly; a null scalar gives 0.
            order.ID = Convert.ToInt32(keyObj);

            return order;
        }

        /// <summary>
        /// GetCtx is called, so an update also requires a user in context. The ctx and
        /// existingModel.ID are both passed to FillParams, with ID as the key value.
        /// </summary>
        public async Task<eBayOrder> UpdateEbayImportOrderAsync(eBayOrder existingModel)
        {
            if (existingModel == null) throw new ArgumentNullException(nameof(existingModel));
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<eBayOrder>(con, "EbayImportOrders",
            idColumn: "id",
            firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, existingModel, ctx, existingModel.ID);

            // The affected row count is not checked, so the model is returned whether or not a row
            // changed.
            await cmd.ExecuteNonQueryAsync();
            return existingModel;
        }

        public async Task DeleteEbayImportOrderAsync(int id)
        {
            // Zero or negative IDs return without opening a connection or raising an error.
            if (id <= 0) return;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.EbayImportOrders
WHERE Id = @id AND firma_id = @firma_id;";

            cmd.Parameters.AddWithValue("@id", id);
            // Because firma_id is part of the WHERE clause, an ID belonging to another firma
            // deletes nothing.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The newest order here is chosen by Id, not by CreationDate, and rows without an OrderId
        /// are skipped.
        /// </summary>
        public async Task<eBayOrder> GetLastInsertedEbayOrderAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EbayImportOrders
WHERE firma_id = @firma_id
  AND OrderId IS NOT NULL
ORDER BY Id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
 
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<eBayOrder>(r);

            return null;
        }

        public async Task<eBayOrder> CheckIfOrderExists(string orderId)
        {
            // A null or whitespace OrderId returns null without touching the database.
            if (string.IsNullOrWhiteSpace(orderId)) return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EbayImportOrders
WHERE firma_id = @firma_id
  AND OrderId = @orderId
ORDER BY Id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
  

            // Only the incoming value is trimmed, so " 123" is matched against a stored "123". If
            // several rows match, the highest Id wins.
            cmd.Parameters.AddWithValue("@orderId", orderId.Trim());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<eBayOrder>(r);

            return null;
        }

        // -------------------------
        // Limiter
        // -------------------------

        public async Task<bool> CanImportProdukteAsync(int maxPerDayProdukte)
        {
            // Wie im Supabase-Repo: UTC-date
            var today = DateTime.UtcNow.Date;

            // The calendar day is taken in UTC, so the counter rolls over at midnight UTC. If no
            // row exists yet, nothing has been imported today and the import is allowed.
            var limiter = await GetLimiterForDateAsync(today);
            if (limiter == null) return true;

            // The comparison is strictly less than. With a limit of 10, a counter at 9 allows the
            // import and a counter at 10 refuses it. A limit of 0 still returns true while no row
            // exists.
            return limiter.AnzahlImportProdukte < maxPerDayProdukte;
        }

        public async Task<bool> CanImportBestellungenAsync(int maxPerDayBestellungen)
        {
            var today = DateTime.UtcNow.Date;

            var limiter = await GetLimiterForDateAsync(today);
            if (limiter == null) return true;

            // This uses the same rule as for products, applied to the order counter.
            return limiter.AnzahlImportBestellungen < maxPerDayBestellungen;
        }

        /// <summary>
        /// The arguments work only as flags. A positive value adds exactly 1 to its counter, and
        /// zero or a negative value adds nothing. For example, (25, 0) raises AnzahlImportProdukte
        /// from 3 to 4 and leaves the order count alone.
        /// </summary>
        public async Task IncreaseImportCountAsync(int increaseProdukt, int increaseBestellung)
        {
            // Wie Supabase-Repo: erst UserId sicherstellen (GetCtx)
            var ctx = GetCtx();

            var today = DateTime.UtcNow.Date;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Versuch 1: vorhandene Zeile holen
            var existing = await GetLimiterForDateAsync(today, con);

            // The first call of a day creates the row with 1 or 0 in each counter. A call with (0,
            // 0) still creates a row with both counters at zero.
            if (existing == null)
            {
                // Insert neue Zeile
                var newEntry = new eBayLimiter
                {
                    User_Id = ctx.UserId,
                    FirmaID = ctx.firma_id,
                    Datum = today,
                    AnzahlImportProdukte = increaseProdukt > 0 ? 1 : 0,
                    AnzahlImportBestellungen = increaseBestellung > 0 ? 1 : 0
                };

                var plan = await _builder.BuildInsertAsync<eBayLimiter>(con, "ebay_import_limiter");

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, newEntry, ctx);
                // The scalar result is ignored because the new row's key is not needed.
                await cmd.ExecuteScalarAsync();
                return;
            }

            // Update vorhandene Zeile
            if (increaseProdukt > 0) existing.AnzahlImportProdukte += 1;
            if (increaseBestellung > 0) existing.AnzahlImportBestellungen += 1;

            // The update is keyed on existing.ID and runs on the same open connection as the read.
            var uplan = await _builder.BuildUpdateAsync<eBayLimiter>(con, "ebay_import_limiter",
             idColumn: "id",
             firmaIdColumn: "firma_id");

            using var ucmd = con.CreateCommand();
            ucmd.CommandText = uplan.Sql;

            uplan.FillParams(ucmd, existing, ctx, existing.ID);

            await ucmd.ExecuteNonQueryAsync();
        }

        public async Task<int> GetCountImportedBestellungen()
        {
            var today = DateTime.UtcNow.Date;
            var limiter = await GetLimiterForDateAsync(today);
            // Returns 0 when no counter row exists for today.
            return limiter?.AnzahlImportBestellungen ?? 0;
        }

        public async Task<int> GetCountImportedProdukte()
        {
            var today = DateTime.UtcNow.Date;
            var limiter = await GetLimiterForDateAsync(today);
            // Returns 0 when no counter row exists for today.
            return limiter?.AnzahlImportProdukte ?? 0;
        }

        // -------------------------
        // Privat: Limiter lesen
        // -------------------------

        private async Task<eBayLimiter> GetLimiterForDateAsync(DateTime dayUtcDate, SqlConnection openCon = null)
        {
            // Wenn wir aus IncreaseImportCountAsync kommen, nutzen wir die bereits geöffnete Connection
            bool ownCon = openCon == null;
            // A connection passed in stays owned by the caller and is left open. Otherwise a fresh
            // connection is opened here and disposed in finally, even when the query throws.
            var con = openCon ?? _connectionFactory();
            if (ownCon) await con.OpenAsync();

            try
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.ebay_import_limiter
WHERE firma_id = @firma_id
  AND Datum = @datum
ORDER BY Id DESC;";

                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                // Passed as the midnight DateTime from DateTime.UtcNow.Date.
                cmd.Parameters.AddWithValue("@datum", dayUtcDate);

                using var r = await cmd.ExecuteReaderAsync();
                // If several rows exist for one date, the one with the highest Id is used.
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<eBayLimiter>(r);

                return null;
            }
            finally
            {
                if (ownCon) await con.DisposeAsync();
            }
        }

        // -------------------------
        // Helpers
        // -------------------------

        private static DateTime SafeOrderCreationDate(eBayOrder o)
        {
            try
            {
                // A null order or a missing CreationDate sorts as DateTime.MinValue.
                if (o == null || o.Order?.CreationDate == null) return DateTime.MinValue;
                // CreationDate kann DateTime oder String sein. SqlModelMapper hat es bereits “richtig” als DateTime,
                // aber falls dein Model es als string hält -> fallback.
                return Convert.ToDateTime(o.Order.CreationDate);
            }
            catch
            {
                // Any conversion failure maps to MinValue, so one bad date does not fail the whole
                // list; such orders sort last.
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Sets a property by reflection and does nothing when the property is missing, read-only
        /// or not int or int?. The name lookup is case-sensitive, so ID does not match a property
        /// named Id.
        /// </summary>
        private static void TrySetIntIfExists(object obj, string propName, int value)
        {
            var p = obj.GetType().GetProperty(propName);
            if (p == null) return;
            if (!p.CanWrite) return;
            if (p.PropertyType != typeof(int) && p.PropertyType != typeof(int?)) return;
            p.SetValue(obj, value);
        }
    }
}
