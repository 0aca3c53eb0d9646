/*
 * Reads and writes per-account, per-folder mail sync state in dbo.EmailSyncState, always filtered
 * by a firm id fetched from a provider at call time. Each method opens its own connection from the
 * factory and runs one parameterized statement or batch. UpsertAsync is the core: it checks an
 * optimistic revision under an update lock and inserts or updates the state row. When a seen
 * snapshot is supplied, it also copies seen flags into dbo.EmailReceived and deletes received rows
 * whose uid is missing from the snapshot, within fixed per-call caps. The new revision is written
 * back onto the caller's model.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using System.Runtime.CompilerServices;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailSyncStateRepository : IEmailSyncStateRepository
    {
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Cap on seen-flag updates per upsert; differing rows beyond this count keep their old
        /// flag after the call.
        /// </summary>
        public const int HoechstensKennzeichenJeAbrufstand = 1000;
        /// <summary>
        /// Cap on deleted received rows per upsert; further candidates stay in place after the
        /// call.
        /// </summary>
        public const int HoechstensLoeschenJeAbrufstand = 400;

        /// <summary>
        /// The providers are invoked on every operation, so the firm and user are read when a
        /// method runs, not when the repository is built.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        public SqlEmailSyncStateRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Only UpsertAsync uses this; it throws when the user id is null or Guid.Empty, while the
        /// firm id is passed through unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_id = _firmaIdProvider();
            var UserId = _userIdProvider();
            if (!UserId.HasValue || UserId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, UserId.Value);
        }

        /// <summary>
        /// Returns null when no row matches; a null folder path is matched as "", the same value
        /// UpsertAsync stores.
        /// </summary>
        public async Task<EmailSyncStateModel> GetAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EmailSyncState
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<EmailSyncStateModel>(r) : null;
        }

        public async Task<IReadOnlyList<EmailSyncStateModel>> GetAllAsync(int kontoId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.EmailSyncState
WHERE firma_id=@firma_id AND konto_id=@konto_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            using var r = await cmd.ExecuteReaderAsync();
            var liste = new List<EmailSyncStateModel>();
            while (await r.ReadAsync())
                liste.Add(SqlModelMapper.Map<EmailSyncStateModel>(r));
            return liste;
        }

        /// <summary>
        /// Deletes only the sync state row; received mail rows for the folder are not touched.
        /// </summary>
        public async Task RemoveAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailSyncState
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task UpsertAsync(EmailSyncStateModel state)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));
            // A negative revision or a UidValidity of zero or less is rejected before any database
            // access, using the same exception as a revision conflict.
            if (state.Revision < 0 || state.UidValidity <= 0)
                throw new EmailSyncConflictException();

            var ctx = GetCtx();
            // Overwrites the model's firm and user with the current context, so caller-set values
            // are ignored.
            state.FirmaId = ctx.firma_id;
            state.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // XACT_ABORT rolls back the whole transaction on any runtime error. Duplicate uids in
            // the JSON collapse to one #seen row that is true if any entry is true. Expected
            // revision 0 means the row must not exist yet, and the insert starts it at 1. If the
            // stored revision is 5 and the caller passes 5, the row becomes 6 and 6 is returned;
            // passing 4 raises error 51088. Deletion only considers rows of the same folder and
            // generation with uid <= @through, and the DELETE repeats the same filters.
            cmd.CommandText = @"
SET XACT_ABORT ON;
SET DEADLOCK_PRIORITY LOW;
BEGIN TRY
 IF @seen IS NOT NULL
 BEGIN
   CREATE TABLE #seen (uid bigint NOT NULL PRIMARY KEY, seen bit NULL);
   CREATE TABLE #weg (id int NOT NULL PRIMARY KEY);
   INSERT INTO #seen (uid, seen)
   SELECT uid, CONVERT(bit, MAX(CONVERT(tinyint, seen))) FROM OPENJSON(@seen) WITH(uid bigint,seen bit)
   WHERE uid IS NOT NULL GROUP BY uid;
 END;
 BEGIN TRANSACTION;
 DECLARE @id int, @revision bigint;
 SELECT @id=id, @revision=revision FROM dbo.EmailSyncState WITH (UPDLOCK,HOLDLOCK)
   WHERE firma_id=@firma AND konto_id=@konto AND folder_path=@folder;
 IF (@id IS NOT NULL AND @revision<>@expected) OR (@id IS NULL AND @expected<>0)
   THROW 51088, 'Mailbox sync revision conflict', 1;
 IF @id IS NULL
 BEGIN
   INSERT INTO dbo.EmailSyncState(firma_id,user_id,konto_id,folder_path,uidvalidity,last_uid,last_synced_at,synced_count,revision)
   VALUES(@firma,@user,@konto,@folder,@generation,@lastUid,@syncedAt,@count,1);
   SET @revision=1;
 END
 ELSE
 BEGIN
   UPDATE dbo.EmailSyncState SET uidvalidity=@generation,last_uid=@lastUid,last_synced_at=@syncedAt,
     synced_count=@count,revision=revision+1 WHERE id=@id;
   SET @revision=@revision+1;
 END;
 IF @seen IS NOT NULL
 BEGIN
   UPDATE TOP (@maxSeen) r SET is_seen=f.seen FROM dbo.EmailReceived r
     JOIN #seen f ON f.uid=r.uid
     WHERE r.firma_id=@firma AND r.konto_id=@konto AND r.folder_path=@folder
       AND r.uidvalidity=@generation AND r.is_seen<>f.seen;
   INSERT INTO #weg (id)
   SELECT TOP (@maxWeg) r.id FROM dbo.EmailReceived r WHERE r.firma_id=@firma AND r.konto_id=@konto AND r.folder_path=@folder
     AND r.uidvalidity=@generation AND r.uid<=@through
     AND NOT EXISTS(SELECT 1 FROM #seen f WHERE f.uid=r.uid);
   IF @@ROWCOUNT>0
     DELETE r FROM #weg w JOIN dbo.EmailReceived r ON r.id=w.id
     WHERE r.firma_id=@firma AND r.konto_id=@konto AND r.folder_path=@folder
       AND r.uidvalidity=@generation AND r.uid<=@through
       AND NOT EXISTS(SELECT 1 FROM #seen f WHERE f.uid=r.uid);
 END;
 COMMIT;
 SELECT @revision;
END TRY
BEGIN CATCH
 IF @@TRANCOUNT>0 ROLLBACK;
 THROW;
END CATCH;";
            cmd.Parameters.AddWithValue("@firma", ctx.firma_id);
            cmd.Parameters.AddWithValue("@user", ctx.UserId);
            cmd.Parameters.AddWithValue("@konto", state.KontoId);
            cmd.Parameters.AddWithValue("@folder", state.FolderPath ?? "");
            cmd.Parameters.AddWithValue("@expected", state.Revision);
            cmd.Parameters.AddWithValue("@generation", state.UidValidity);
            cmd.Parameters.AddWithValue("@lastUid", state.LastUid);
            cmd.Parameters.AddWithValue("@syncedAt", state.LastSyncedAt);
            cmd.Parameters.AddWithValue("@count", state.SyncedCount);
            cmd.Parameters.AddWithValue("@through", state.SnapshotThroughUid);
            cmd.Parameters.AddWithValue("@maxSeen", HoechstensKennzeichenJeAbrufstand);
            cmd.Parameters.AddWithValue("@maxWeg", HoechstensLoeschenJeAbrufstand);
            // Turns each key/value entry into {uid, seen}; for example, 42→true becomes
            // [{"uid":42,"seen":true}]. A null snapshot sends DBNull, which skips both seen
            // syncing and deletion. An empty snapshot makes every row up to @through a deletion
            // candidate.
            var seenJson = state.SeenSnapshot == null ? null : JsonConvert.SerializeObject(state.SeenSnapshot.Select(entry => new { uid = entry.Key, seen = entry.Value }));
            // Size -1 declares nvarchar(max), so large snapshots are passed whole.
            cmd.Parameters.Add("@seen", System.Data.SqlDbType.NVarChar, -1).Value = (object)seenJson ?? DBNull.Value;
            // Stores the returned revision so the next upsert passes it as the expected value.
            // Only error 51088 becomes a conflict exception; other SQL errors propagate unchanged.
            try { state.Revision = Convert.ToInt64(await cmd.ExecuteScalarAsync()); }
            catch (SqlException ex) when (ex.Number == 51088) { throw new EmailSyncConflictException(); }
        }

        /// <summary>
        /// Assigns the given account id to every state row of the current firm that still has
        /// konto_id 0; a non-positive id is a no-op.
        /// </summary>
        public async Task BackfillKontoIdAsync(int kontoId)
        {
            if (kontoId <= 0) return;
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailSyncState SET konto_id=@konto_id
WHERE firma_id=@firma_id AND konto_id=0;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
