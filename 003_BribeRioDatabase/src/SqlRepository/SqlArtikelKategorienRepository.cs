/*
 * Reads and writes rows of dbo.ArtikelKategorien, each method on its own connection from the
 * injected factory, with only UpsertManyAsync grouping its statements in a transaction. Before any
 * database access the public methods require a non-empty user id, though that id is never written
 * to the table; DeleteAsync returns early for ids up to zero before that check. firma_id comes
 * from the argument in GetAllAsync, from the item or else the firma provider in the upserts, and
 * from the provider alone in DeleteAsync. The upserts pick insert or update per item by its Id,
 * stamp UTC times, and write generated ids back into the items.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlArtikelKategorienRepository : IArtikelKategorienRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked on each use, so a value set after login applies from the next call on; it is
        /// consulted only when an item has no FirmaId and in DeleteAsync.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Serves only as the gate in EnsureUserContext.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        public SqlArtikelKategorienRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// The value starts as int, so widening to long and converting back with Convert.ToInt32 in
        /// the upserts never loses or overflows.
        /// </summary>
        private long GetFirmaIdLong()
            => Convert.ToInt64(_firmaIdProvider());

        /// <summary>
        /// Both null and Guid.Empty count as no user, so a default-initialized id is rejected too;
        /// it throws InvalidOperationException and is called before any connection is opened.
        /// </summary>
        private void EnsureUserContext()
        {
            var uid = _userIdProvider();
            if (uid == null || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");
        }

        /// <summary>
        /// Any exception, including a missing user, reaches the caller, so an empty list always
        /// means that the company has no such categories.
        /// </summary>
        public async Task<List<ArtikelKategorie>> GetAllAsync(int firmaId, bool includeInactive = false)
        {
            try
            {
                EnsureUserContext();

                var list = new List<ArtikelKategorie>();

                await using var con = _connectionFactory();
                await con.OpenAsync();

                await using var cmd = con.CreateCommand();
                // The queries differ only in the is_active filter; a NULL is_active counts as
                // active, so only rows explicitly set to 0 are hidden. Rows sort by parent_id with
                // NULL treated as 0, so top-level rows (and any with parent_id 0) come first, then
                // parents 3, then 5; within a parent, NULL sort_order counts as 0, then name.
                cmd.CommandText = includeInactive
                    ? @"
SELECT
    id,
    created_at,
    updated_at,
    firma_id,
    parent_id,
    name,
    sort_order,
    is_active,
    bild_name
FROM dbo.ArtikelKategorien
WHERE firma_id = @firma_id
ORDER BY ISNULL(parent_id, 0), ISNULL(sort_order, 0), name;"
                    : @"
SELECT
    id,
    created_at,
    updated_at,
    firma_id,
    parent_id,
    name,
    sort_order,
    is_active,
    bild_name
FROM dbo.ArtikelKategorien
WHERE firma_id = @firma_id
  AND ISNULL(is_active, 1) = 1
ORDER BY ISNULL(parent_id, 0), ISNULL(sort_order, 0), name;";

                // Uses the argument, not the firma provider.
                cmd.Parameters.AddWithValue("@firma_id", firmaId);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Columns are read by position 0 to 8, so the SELECT list order must stay as
                    // written. A NULL created_at becomes DateTime.MinValue, which equals default,
                    // so the next upsert of that item stamps it with the current time.
                    list.Add(new ArtikelKategorie
                    {
                        Id = r.GetInt32(0),
                        CreatedAt = r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1),
                        UpdatedAt = r.IsDBNull(2) ? null : r.GetDateTime(2),
                        FirmaId = r.IsDBNull(3) ? null : r.GetInt32(3),
                        ParentId = r.IsDBNull(4) ? (int?)null : r.GetInt32(4),
                        Name = r.IsDBNull(5) ? null : r.GetString(5),
                        SortOrder = r.IsDBNull(6) ? (int?)null : r.GetInt32(6),
                        IsActive = r.IsDBNull(7) ? (bool?)null : r.GetBoolean(7),
                        BildName = r.IsDBNull(8) ? null : r.GetString(8),
                    });
                }

                return list;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Changes the passed item itself (FirmaId, UpdatedAt, CreatedAt and, on insert, Id) and
        /// returns that same instance.
        /// </summary>
        public async Task<ArtikelKategorie> UpsertAsync(ArtikelKategorie item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            EnsureUserContext();

            // The item's own FirmaId wins; only when it is null is the provider used, e.g. a
            // provider returning 7 makes item.FirmaId 7.
            var firmaIdLong = item.FirmaId ?? GetFirmaIdLong();
            item.FirmaId = Convert.ToInt32(firmaIdLong);

            // Any UpdatedAt the caller set is overwritten with the current UTC time.
            item.UpdatedAt = DateTime.UtcNow;

            if (item.CreatedAt == default)
                item.CreatedAt = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // INSERT
            if (item.Id == null || item.Id <= 0)
            {
                // Reached when Id is null or at most 0, e.g. 0 or -1; OUTPUT INSERTED.id returns
                // the new id as the single scalar read below.
                await using var cmd = con.CreateCommand();
                cmd.CommandText = @"
INSERT INTO dbo.ArtikelKategorien
(
    created_at,
    updated_at,
    firma_id,
    parent_id,
    name,
    sort_order,
    is_active,
    bild_name
)
OUTPUT INSERTED.id
VALUES
(
    @created_at,
    @updated_at,
    @firma_id,
    @parent_id,
    @name,
    @sort_order,
    @is_active,
    @bild_name
);";

                cmd.Parameters.AddWithValue("@created_at", item.CreatedAt);
                cmd.Parameters.AddWithValue("@updated_at", (object?)item.UpdatedAt ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@firma_id", item.FirmaId);

                cmd.Parameters.AddWithValue("@parent_id", (object?)item.ParentId ?? DBNull.Value);

                cmd.Parameters.AddWithValue("@name", (object?)item.Name ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sort_order", (object?)item.SortOrder ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@is_active", (object?)item.IsActive ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@bild_name", (object?)item.BildName ?? DBNull.Value);

                var newIdObj = await cmd.ExecuteScalarAsync();
                item.Id = Convert.ToInt32(newIdObj);
                return item;
            }

            // UPDATE
            await using (var cmd = con.CreateCommand())
            {
                // created_at and firma_id are not in SET, so an update never moves a row to
                // another firma_id. The affected row count is ignored, so an id with no row under
                // this firma_id leaves the table unchanged and the item is still returned.
                cmd.CommandText = @"
UPDATE dbo.ArtikelKategorien
SET
    updated_at = @updated_at,
    parent_id  = @parent_id,
    name       = @name,
    sort_order = @sort_order,
    is_active  = @is_active,
    bild_name  = @bild_name
WHERE id = @id
  AND firma_id = @firma_id;";

                cmd.Parameters.AddWithValue("@updated_at", (object?)item.UpdatedAt ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@parent_id", (object?)item.ParentId ?? DBNull.Value);

                cmd.Parameters.AddWithValue("@name", (object?)item.Name ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sort_order", (object?)item.SortOrder ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@is_active", (object?)item.IsActive ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@bild_name", (object?)item.BildName ?? DBNull.Value);

                cmd.Parameters.AddWithValue("@id", item.Id);
                cmd.Parameters.AddWithValue("@firma_id", item.FirmaId);

                await cmd.ExecuteNonQueryAsync();
                return item;
            }
        }

        /// <summary>
        /// A null or empty sequence returns without opening a connection, but only after the user
        /// check, which can still throw. Null entries are skipped; every other entry follows the
        /// same firma_id, timestamp and insert-or-update rules as UpsertAsync.
        /// </summary>
        public async Task UpsertManyAsync(IEnumerable<ArtikelKategorie> items)
        {
            EnsureUserContext();

            var list = items?.ToList() ?? new List<ArtikelKategorie>();
            if (list.Count == 0) return;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Every statement runs in this one transaction, so any failure undoes all rows written
            // so far. Ids and timestamps already set on earlier items stay in memory after the
            // rollback.
            await using var tx = await con.BeginTransactionAsync();
            try
            {
                foreach (var it in list)
                {
                    if (it == null) continue;

                    var firmaIdLong = it.FirmaId ?? GetFirmaIdLong();
                    it.FirmaId = Convert.ToInt32(firmaIdLong);

                    it.UpdatedAt = DateTime.UtcNow;
                    if (it.CreatedAt == default)
                        it.CreatedAt = DateTime.UtcNow;

                    // INSERT
                    if (it.Id == null || it.Id <= 0)
                    {
                        await using var cmd = con.CreateCommand();
                        // BeginTransactionAsync returns a DbTransaction, so the cast is needed for
                        // SqlCommand.Transaction; SqlClient rejects a command on this connection
                        // that is not enlisted in its open transaction.
                        cmd.Transaction = (SqlTransaction)tx;
                        cmd.CommandText = @"
INSERT INTO dbo.ArtikelKategorien
(
    created_at, updated_at, firma_id, parent_id, name, sort_order, is_active, bild_name
)
OUTPUT INSERTED.id
VALUES
(
    @created_at, @updated_at, @firma_id, @parent_id, @name, @sort_order, @is_active, @bild_name
);";

                        cmd.Parameters.AddWithValue("@created_at", it.CreatedAt);
                        cmd.Parameters.AddWithValue("@updated_at", (object?)it.UpdatedAt ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@firma_id", it.FirmaId);
                        cmd.Parameters.AddWithValue("@parent_id", (object?)it.ParentId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@name", (object?)it.Name ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@sort_order", (object?)it.SortOrder ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@is_active", (object?)it.IsActive ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@bild_name", (object?)it.BildName ?? DBNull.Value);

                        var newIdObj = await cmd.ExecuteScalarAsync();
                        it.Id = Convert.ToInt32(newIdObj);
                        // Skips the update block for an item that was just inserted.
                        continue;
                    }

                    // UPDATE
                    await using (var cmd = con.CreateCommand())
                    {
                        cmd.Transaction = (SqlTransaction)tx;
                        cmd.CommandText = @"
UPDATE dbo.ArtikelKategorien
SET
    updated_at = @updated_at,
    parent_id  = @parent_id,
    name       = @name,
    sort_order = @sort_order,
    is_active  = @is_active,
    bild_name  = @bild_name
WHERE id = @id
  AND firma_id = @firma_id;";

                        cmd.Parameters.AddWithValue("@updated_at", (object?)it.UpdatedAt ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@parent_id", (object?)it.ParentId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@name", (object?)it.Name ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@sort_order", (object?)it.SortOrder ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@is_active", (object?)it.IsActive ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@bild_name", (object?)it.BildName ?? DBNull.Value);

                        cmd.Parameters.AddWithValue("@id", it.Id);
                        cmd.Parameters.AddWithValue("@firma_id", it.FirmaId);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                // Reached only after every item has been written.
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// An id of zero or less returns silently, without the user check; firma_id comes only from
        /// the provider, and no error is raised when no row matches.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            if (id <= 0) return;
            EnsureUserContext();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.ArtikelKategorien
WHERE id = @id
  AND firma_id = @firma_id;";

            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", GetFirmaIdLong());

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
