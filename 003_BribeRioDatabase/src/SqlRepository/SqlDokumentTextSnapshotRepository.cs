/*
 * Stores HTML text snapshots per document and section (Bereich) in dbo.DokumentTextSnapshots.
 * Every statement filters by the company id that the injected provider returns at call time, so
 * reads and writes follow whichever company is current then. Each method opens its own connection
 * from the factory and disposes it on return, and no transaction spans several calls. Writes go
 * through a MERGE upsert, blank content turns an upsert into a delete, and every read row passes
 * through one mapper.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>
///     SQL-Implementierung des Speichers für Entwurfssicherungen von Dokumenttexten.
///     Einträge sind an die aktuelle Firma gebunden.
/// </summary>
public class SqlDokumentTextSnapshotRepository : IDokumentTextSnapshotRepository
{
    /// <summary>
    /// Called once per method call; the connection it returns is opened and disposed inside that
    /// method.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Evaluated on each upsert; a null result is stored as Guid.Empty.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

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
    /// A non-positive id returns an empty list without querying. The query has no ORDER BY, so the
    /// order of rows is not fixed.
    /// </summary>
    public async Task<IReadOnlyList<DokumentTextSnapshot>> GetForDokumentAsync(int dokumentId)
    {
        var list = new List<DokumentTextSnapshot>();
        if (dokumentId <= 0)
        {
            return list;
        }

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
        {
            list.Add(Map(r));
        }

        return list;
    }

    /// <summary>
    /// Loads every snapshot of the current company, sorted by document and then by Id, with a
    /// 120-second command timeout instead of the default.
    /// </summary>
    public async Task<IReadOnlyList<DokumentTextSnapshot>> GetAlleAsync()
    {
        var list = new List<DokumentTextSnapshot>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandTimeout = 120;
        cmd.CommandText = @"
SELECT [Id], [firma_id], [user_id], [DokumentId], [Bereich], [ContentHtml], [CreatedUtc], [UpdatedUtc]
FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id
ORDER BY [DokumentId], [Id];";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(Map(r));
        }

        return list;
    }

    /// <summary>
    /// Returns null for a non-positive id, a blank section or no matching row. TOP 1 yields a
    /// single row even if several rows share the key.
    /// </summary>
    public async Task<DokumentTextSnapshot?> GetAsync(int dokumentId, string bereich)
    {
        if (dokumentId <= 0 || string.IsNullOrWhiteSpace(bereich))
        {
            return null;
        }

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP 1 [Id], [firma_id], [user_id], [DokumentId], [Bereich], [ContentHtml], [CreatedUtc], [UpdatedUtc]
FROM dbo.DokumentTextSnapshots
WHERE [firma_id] = @firma_id AND [DokumentId] = @DokumentId AND [Bereich] = @Bereich;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@DokumentId", dokumentId);
        cmd.Parameters.AddWithValue("@Bereich", bereich);

        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return Map(r);
        }

        return null;
    }

    /// <summary>
    /// The guards run in order: a non-positive id is silently ignored, a blank section throws, and
    /// blank content deletes. For example, Upsert(5, "Kopf", "  ") removes the snapshot for
    /// document 5, section "Kopf".
    /// </summary>
    public async Task UpsertAsync(int dokumentId, string bereich, string contentHtml)
    {
        if (dokumentId <= 0)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(bereich))
        {
            throw new ArgumentException("Bereich ist erforderlich.", nameof(bereich));
        }

        if (string.IsNullOrWhiteSpace(contentHtml))
        {
            await DeleteAsync(dokumentId, bereich);
            return;
        }

        var firmaId = _firmaIdProvider();
        // Guid.Empty stands in for a missing user because Map reads user_id with GetGuid.
        var userId = _userIdProvider() ?? Guid.Empty;

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();

        // HOLDLOCK verhindert doppelte Einträge bei gleichzeitigen Upserts.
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

        // On a match, CreatedUtc is kept while ContentHtml, UpdatedUtc and user_id are
        // overwritten; both timestamps come from the server's UTC clock.
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Does nothing for a non-positive id or a blank section, and deleting a row that does not
    /// exist is not an error.
    /// </summary>
    public async Task DeleteAsync(int dokumentId, string bereich)
    {
        if (dokumentId <= 0 || string.IsNullOrWhiteSpace(bereich))
        {
            return;
        }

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
    /// Removes the snapshots of every section of the document, but only within the current company.
    /// </summary>
    public async Task DeleteAllForDokumentAsync(int dokumentId)
    {
        if (dokumentId <= 0)
        {
            return;
        }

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
    /// Columns are read by name, so column order in the SELECT lists does not matter, but a NULL in
    /// any column makes its typed getter throw.
    /// </summary>
    private static DokumentTextSnapshot Map(IDataRecord r)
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
