/*
 * Stores HTML text snapshots per document and section (Bereich) for the current tenant, each row
 * keyed by firma_id, DokumentId and Bereich. Every method opens its own connection from the
 * factory and scopes its SQL with the firma_id the provider returns at call time. The read methods
 * turn rows into DokumentTextSnapshot objects through the shared Map helper. UpsertAsync writes
 * one row with a locked MERGE and passes empty content to DeleteAsync, so blank text removes the
 * section's row instead of storing it. A non-positive document id or a blank section makes most
 * calls return an empty or null result without querying.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Persistenz fuer DokumentTextSnapshot. Die Tabelle ist tenant-gebunden,
    /// die FirmaID wird daher innerhalb des Repositories gesetzt (analog zu
    /// SqlSettingRepository), statt sie per SqlAutoCommandBuilder zu stempeln.
    /// </summary>
    public class SqlDokumentTextSnapshotRepository : IDokumentTextSnapshotRepository
    {
        /// <summary>
        /// Called once per operation, so each connection is created, opened and disposed inside a
        /// single method.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call rather than cached, so a tenant change after construction takes
        /// effect on the next query.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only UpsertAsync reads this, and a null result is stored as Guid.Empty.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// All three delegates are required; a null argument throws ArgumentNullException at
        /// construction.
        /// </summary>
        public SqlDokumentTextSnapshotRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Returns every section row of one document for the current tenant, in whatever order the
        /// server delivers, since this query has no ORDER BY.
        /// </summary>
        public async Task<IReadOnlyList<DokumentTextSnapshot>> GetForDokumentAsync(int dokumentId)
        {
            var list = new List<DokumentTextSnapshot>();
            // Ids of zero or below return an empty list without opening a connection.
            if (dokumentId <= 0) return list;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT [Id], [firma_id], [user_id], [DokumentId], [Bereich], [ContentHtml], [CreatedUtc], [UpdatedUtc]
FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id AND [DokumentId] = @DokumentId;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@DokumentId", dokumentId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(Map(r));

            return list;
        }

        /// <summary>
        /// Liest alle Snapshot-Zeilen des Mandanten in EINEM Roundtrip, gruppiert
        /// nach DokumentId. Ermoeglicht der Belegliste ihre Volltext-Suche, ohne
        /// pro Beleg eine eigene Abfrage auszuloesen (sonst N+1).
        /// </summary>
        public async Task<IReadOnlyList<DokumentTextSnapshot>> GetAlleAsync()
        {
            var list = new List<DokumentTextSnapshot>();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // Only this tenant-wide read sets a timeout; every other command here keeps the
            // default.
            cmd.CommandTimeout = 120; // Volltext-Faelle haben mehr Headroom als der Standard
            cmd.CommandText = @"
SELECT [Id], [firma_id], [user_id], [DokumentId], [Bereich], [ContentHtml], [CreatedUtc], [UpdatedUtc]
FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id
ORDER BY [DokumentId], [Id];";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            // Rows arrive sorted by DokumentId and then Id, so all sections of one document sit
            // next to each other in the flat list, e.g. document 5's rows with Ids 12 and 40 come
            // before document 7's row with Id 3.
            while (await r.ReadAsync())
                list.Add(Map(r));

            return list;
        }

        public async Task<DokumentTextSnapshot?> GetAsync(int dokumentId, string bereich)
        {
            // A non-positive id or blank section returns null without a query, just as a missing
            // row does.
            if (dokumentId <= 0 || string.IsNullOrWhiteSpace(bereich)) return null;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // TOP 1 limits the reader to at most one row, and only that first row is mapped.
            cmd.CommandText = @"
SELECT TOP 1 [Id], [firma_id], [user_id], [DokumentId], [Bereich], [ContentHtml], [CreatedUtc], [UpdatedUtc]
FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id AND [DokumentId] = @DokumentId AND [Bereich] = @Bereich;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@DokumentId", dokumentId);
            cmd.Parameters.AddWithValue("@Bereich", bereich);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return Map(r);

            return null;
        }

        public async Task UpsertAsync(int dokumentId, string bereich, string contentHtml)
        {
            // A non-positive id is ignored silently while a blank section throws, so only the
            // missing section is reported to the caller.
            if (dokumentId <= 0)
                return;

            if (string.IsNullOrWhiteSpace(bereich))
                throw new ArgumentException("Bereich ist erforderlich.", nameof(bereich));

            // Null or whitespace-only content clears the section, e.g. UpsertAsync(5, "Notiz", "
            // ") deletes the row for document 5 and "Notiz" rather than saving blank text.
            if (string.IsNullOrWhiteSpace(contentHtml))
            {
                await DeleteAsync(dokumentId, bereich);
                return;
            }

            // Both providers are read before the connection opens, and a null user id becomes
            // Guid.Empty so the user_id parameter always has a value.
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider() ?? Guid.Empty;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            // HOLDLOCK keeps the key range locked for the whole MERGE, so two concurrent upserts
            // for the same firma_id, DokumentId and Bereich cannot both take the NOT MATCHED
            // branch and insert two rows. An update refreshes ContentHtml, UpdatedUtc and user_id
            // but leaves CreatedUtc at its insert time.
            cmd.CommandText = @"
MERGE dbo.DokumentTextSnapshots WITH (HOLDLOCK) AS target
USING (SELECT @firma_id AS firma_id, @DokumentId AS DokumentId, @Bereich AS Bereich) AS src
   ON target.[firma_id] = src.firma_id
  AND target.[DokumentId] = src.DokumentId
  AND target.[Bereich] = src.Bereich
WHEN MATCHED THEN
    UPDATE SET [ContentHtml] = @ContentHtml,
               [UpdatedUtc]  = SYSUTCDATETIME(),
               [user_id]     = @user_id
WHEN NOT MATCHED THEN
    INSERT ([firma_id], [user_id], [DokumentId], [Bereich], [ContentHtml], [CreatedUtc], [UpdatedUtc])
    VALUES (@firma_id,  @user_id,  @DokumentId,  @Bereich,  @ContentHtml,  SYSUTCDATETIME(), SYSUTCDATETIME());";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@user_id", userId);
            cmd.Parameters.AddWithValue("@DokumentId", dokumentId);
            cmd.Parameters.AddWithValue("@Bereich", bereich);
            cmd.Parameters.AddWithValue("@ContentHtml", contentHtml);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteAsync(int dokumentId, string bereich)
        {
            // Non-positive ids and blank sections make this a no-op.
            if (dokumentId <= 0 || string.IsNullOrWhiteSpace(bereich)) return;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id AND [DokumentId] = @DokumentId AND [Bereich] = @Bereich;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@DokumentId", dokumentId);
            cmd.Parameters.AddWithValue("@Bereich", bereich);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes every section of one document in one statement; rows of other tenants with the
        /// same DokumentId stay untouched.
        /// </summary>
        public async Task DeleteAllForDokumentAsync(int dokumentId)
        {
            if (dokumentId <= 0) return;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id AND [DokumentId] = @DokumentId;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@DokumentId", dokumentId);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Columns are looked up by name, so their order in the SELECT lists does not matter; each
        /// is read with a non-nullable getter, so a NULL in any column throws while mapping.
        /// </summary>
        private static DokumentTextSnapshot Map(SqlDataReader r)
        {
            return new DokumentTextSnapshot
            {
                ID = r.GetInt32(r.GetOrdinal("Id")),
                FirmaID = r.GetInt32(r.GetOrdinal("firma_id")),
                User_Id = r.GetGuid(r.GetOrdinal("user_id")),
                DokumentId = r.GetInt32(r.GetOrdinal("DokumentId")),
                Bereich = r.GetString(r.GetOrdinal("Bereich")),
                ContentHtml = r.GetString(r.GetOrdinal("ContentHtml")),
                CreatedUtc = r.GetDateTime(r.GetOrdinal("CreatedUtc")),
                UpdatedUtc = r.GetDateTime(r.GetOrdinal("UpdatedUtc"))
            };
        }
    }
}
