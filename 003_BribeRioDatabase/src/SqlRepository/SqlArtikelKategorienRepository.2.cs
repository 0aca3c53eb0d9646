/*
 * Reads and writes article categories in dbo.ArtikelKategorien, one firm's rows at a time. Each
 * call opens its own connection from the factory, and only the batch upsert groups its statements
 * in a transaction. Before touching the database the methods require, through the user-id
 * delegate, that a logged-in user is set; writes that lack a firm number take it from the firm-id
 * delegate, GetAllAsync uses its firmaId argument, and DeleteAsync always uses the delegate. A
 * missing or non-positive Id selects an insert, and the database-generated id is written back onto
 * the item.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlArtikelKategorienRepository : IArtikelKategorienRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked at the time of each operation rather than captured at construction, so it
        /// reflects whatever firm is current when the call runs.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only used to test that a user is set; the id itself goes into no statement.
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
        /// Widens the current firm number to long; the upsert paths convert it back to Int32 before
        /// storing it on an item, while DeleteAsync binds the long directly.
        /// </summary>
        private long GetFirmaIdLong()
        {
            var firmaId = _firmaIdProvider();
            return Convert.ToInt64(firmaId);
        }

        /// <summary>
        /// Throws InvalidOperationException when the provider yields null or Guid.Empty. It is
        /// called before any connection is opened, so a missing login costs no database round trip.
        /// </summary>
        private void EnsureUserContext()
        {
            var userId = _userIdProvider();
            if (userId == null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");
        }

        /// <summary>
        /// Any exception, including a missing user context or a failed connection, reaches the
        /// caller, so "no categories" and a failure stay apart.
        /// </summary>
        public async Task<List<ArtikelKategorie>> GetAllAsync(int firmaId, bool includeInactive = false)
        {
            try
            {
                EnsureUserContext();

                var list = new List<ArtikelKategorie>();

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                // Without includeInactive, rows whose is_active is NULL count as active and only
                // an explicit 0 is skipped. Both variants sort a NULL parent_id as 0, so with
                // positive ids the top-level rows lead; then NULL sort_order counts as 0, then
                // name breaks ties. Under one parent, sort orders NULL, 2 and 1 come out as NULL,
                // 1, 2.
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

                cmd.Parameters.AddWithValue("@firma_id", firmaId);

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Columns are read by position, so they must stay in the SELECT order above. A
                    // NULL created_at becomes the DateTime default, and every other NULL becomes
                    // null on the item.
                    list.Add(new ArtikelKategorie
                    {
                        Id = r.GetInt32(0),
                        CreatedAt = r.IsDBNull(1) ? default : r.GetDateTime(1),
                        UpdatedAt = r.IsDBNull(2) ? null : r.GetDateTime(2),
                        FirmaId = r.IsDBNull(3) ? null : r.GetInt32(3),
                        ParentId = r.IsDBNull(4) ? null : r.GetInt32(4),
                        Name = r.IsDBNull(5) ? null : r.GetString(5),
                        SortOrder = r.IsDBNull(6) ? null : r.GetInt32(6),
                        IsActive = r.IsDBNull(7) ? null : r.GetBoolean(7),
                        BildName = r.IsDBNull(8) ? null : r.GetString(8)
                    });
                }

                return list;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<ArtikelKategorie> UpsertAsync(ArtikelKategorie item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            EnsureUserContext();

            // When the item carries no firm number, the current firm from the provider is used.
            // The item is changed in place, and its FirmaId, UpdatedAt and, if unset, CreatedAt
            // are written before any SQL runs.
            var firmaId = item.FirmaId ?? GetFirmaIdLong();
            item.FirmaId = Convert.ToInt32(firmaId);

            item.UpdatedAt = DateTime.UtcNow;
            // Timestamps are UTC. CreatedAt is filled only while it still holds the default value,
            // and the update statement never writes created_at, so an existing row keeps its
            // creation time.
            if (item.CreatedAt == default) item.CreatedAt = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // INSERT
            if (item.Id == null || item.Id <= 0)
            {
                // A null, zero or negative Id takes this insert path. OUTPUT INSERTED.id returns
                // the identity value as the scalar result, which becomes item.Id.
                using var cmd = con.CreateCommand();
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
                // FirmaId was assigned above, so it holds a value here.
                cmd.Parameters.AddWithValue("@firma_id", item.FirmaId!);

                cmd.Parameters.AddWithValue("@parent_id", (object?)item.ParentId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@name", (object?)item.Name ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@sort_order", (object?)item.SortOrder ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@is_active", (object?)item.IsActive ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@bild_name", (object?)item.BildName ?? DBNull.Value);

                var newId = await cmd.ExecuteScalarAsync();
                item.Id = Convert.ToInt32(newId);
                return item;
            }

            // UPDATE
            {
                // Limited to the item's firm. The affected-row count is not checked, so an Id that
                // matches no row of that firm still returns the item without an error.
                using var cmd = con.CreateCommand();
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

                cmd.Parameters.AddWithValue("@id", item.Id!);
                cmd.Parameters.AddWithValue("@firma_id", item.FirmaId!);

                await cmd.ExecuteNonQueryAsync();
                return item;
            }
        }

        /// <summary>
        /// Checks the user context even for a null or empty sequence, then returns before opening a
        /// connection when there is nothing to save; null entries inside the sequence are skipped.
        /// </summary>
        public async Task UpsertManyAsync(IEnumerable<ArtikelKategorie> items)
        {
            EnsureUserContext();

            var list = (items ?? Enumerable.Empty<ArtikelKategorie>()).ToList() ?? new List<ArtikelKategorie>();
            if (list.Count == 0) return;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // One transaction covers every insert and update, so either all entries are saved or,
            // after the first exception, none of them are.
            using var tx = await con.BeginTransactionAsync();

            try
            {
                foreach (var it in list)
                {
                    if (it == null) continue;

                    var firmaId = it.FirmaId ?? GetFirmaIdLong();
                    it.FirmaId = Convert.ToInt32(firmaId);

                    it.UpdatedAt = DateTime.UtcNow;
                    if (it.CreatedAt == default) it.CreatedAt = DateTime.UtcNow;

                    // INSERT
                    if (it.Id == null || it.Id <= 0)
                    {
                        using var cmd = con.CreateCommand();
                        // SqlClient rejects a command on a connection with a pending local
                        // transaction unless the command is enlisted in it. The cast works because
                        // BeginTransactionAsync on a SqlConnection yields a SqlTransaction.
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
                        cmd.Parameters.AddWithValue("@firma_id", it.FirmaId!);

                        cmd.Parameters.AddWithValue("@parent_id", (object?)it.ParentId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@name", (object?)it.Name ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@sort_order", (object?)it.SortOrder ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@is_active", (object?)it.IsActive ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@bild_name", (object?)it.BildName ?? DBNull.Value);

                        var newId = await cmd.ExecuteScalarAsync();
                        it.Id = Convert.ToInt32(newId);
                        // Moves on to the next entry, so the update block below runs only for
                        // items that already have a positive Id.
                        continue;
                    }

                    // UPDATE
                    {
                        using var cmd = con.CreateCommand();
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

                        cmd.Parameters.AddWithValue("@id", it.Id!);
                        cmd.Parameters.AddWithValue("@firma_id", it.FirmaId!);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }

                await tx.CommitAsync();
                return;
            }
            catch
            {
                // The rollback undoes the rows in the database, but items handled before the
                // failure keep the Ids, FirmaId and timestamps already written to them.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// A non-positive id returns at once, even before the user check. Otherwise only a row
        /// belonging to the provider's current firm is deleted, and a missing row is not reported.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            if (id <= 0) return;

            EnsureUserContext();
            var firmaId = GetFirmaIdLong();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.ArtikelKategorien
WHERE id = @id
  AND firma_id = @firma_id;";

            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
