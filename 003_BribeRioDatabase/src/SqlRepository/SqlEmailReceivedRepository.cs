/*
 * Stores and queries cached mail header rows in SQL Server, and every statement is limited to the
 * current firm id, which a provider delegate supplies on each call. Inserts, updates and point
 * lookups use dbo.EmailReceived, while folder lists, paged header lists and searches read
 * dbo.EmailReceivedCurrent. Each public method opens its own connection from the factory and
 * disposes it before returning. Rows are addressed by account, folder path and uid, and most
 * setters come in two overloads: one touches every uidvalidity generation of that uid, the other
 * touches exactly one. Header reads share one column list and one positional mapper.
 * SearchPageAsync builds its WHERE clause from a scope and search terms, and ReconcileFolderAsync
 * combines paged reads with one transaction to align stored rows with a server snapshot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Implementierung von <see cref="IEmailReceivedRepository"/> — Schreib- und Lese-Methoden.
    /// </summary>
    public class SqlEmailReceivedRepository : IEmailReceivedRepository
    {
        /// <summary>
        /// Invoked anew by every method, so each call gets a fresh connection that the method opens
        /// itself and disposes through using.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked on each query rather than once at construction, so a change of the current firm
        /// takes effect on the next call; every statement filters on the value it returns.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Read only through GetCtx, which only the insert path calls; none of the read, update or
        /// delete methods consult it.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        // Die auf den SELECT-Listen der EmailReceived-Lesewege genutzten Spaltenfolgen.
        private const string HeaderCols =
            "folder_path, uid, emailFrom, emailFromName, betreff, datum, is_seen, has_attachments, previewSnippet, " +
            "color_key, is_favorite, group_id, status, assignee_user_id, ai_category, emailTo, folder_role, " +
            "id, firma_id, uidvalidity, konto_id";

        /// <summary>
        /// All three delegates are required, and a null one throws ArgumentNullException here
        /// rather than on first use. They are stored but not invoked, so no firm or user has to be
        /// known at construction.
        /// </summary>
        public SqlEmailReceivedRepository(Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// One builder per repository instance; AddIfNewAsync hands it the already open connection
        /// when it needs an insert plan.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        /// <summary>
        /// Bundles firm id and user id for the insert builder. It throws InvalidOperationException
        /// when the user provider yields null or Guid.Empty, before any connection is opened. The
        /// firm id is passed through without a check.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        /// <summary>
        /// Schreibt eine neue Mail-Metazeile.
        /// Duplikat-Schutz: gleicher Schlüssel (firma_id, konto_id, folder_path, uidvalidity, uid) → kein Schreiben, false.
        /// Ergebnis-ID (Id) wird auf <paramref name="model"/> gesetzt.
        /// </summary>
        public async Task<bool> AddIfNewAsync(EmailReceivedModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var ctx = GetCtx();
            // Firm and user from the context overwrite whatever the caller's model carried, so the
            // inserted row always belongs to the current firm and user.
            model.FirmaId = ctx.firma_id;
            model.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Duplikat-Prüfung per konto_id + folder_path + uidvalidity + uid.
            using (var check = con.CreateCommand())
            {
                // Prüft alle fünf Schlüsselspalten: firma_id + konto_id + folder_path + uidvalidity + uid.
                check.CommandText = @"
SELECT TOP 1 Id FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uidvalidity=@uidvalidity AND uid=@uid;";
                check.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                check.Parameters.AddWithValue("@konto_id", model.KontoId);
                // A null FolderPath is compared as the empty string, the same convention every
                // other method here uses when binding folder paths.
                check.Parameters.AddWithValue("@folder_path", model.FolderPath ?? "");
                check.Parameters.AddWithValue("@uidvalidity", model.UidValidity);
                check.Parameters.AddWithValue("@uid", model.Uid);
                // ExecuteScalarAsync yields the first column of the first row, or null when
                // nothing matches; DBNull is also treated as no match.
                var exists = await check.ExecuteScalarAsync();
                if (exists != null && exists != DBNull.Value)
                    return false; // schon vorhanden — nicht noch einmal einfügen
            }

            // The builder returns SQL text plus a filler for EmailReceivedModel, built against the
            // open connection. FillParams binds the model's values together with the context, so
            // plan and command must come from the same call sequence.
            var plan = await _builder.BuildInsertAsync<EmailReceivedModel>(con, "EmailReceived");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx);
            var obj = await cmd.ExecuteScalarAsync();
            // The scalar is parsed as an int via its string form. When it is null or not numeric,
            // model.Id keeps its previous value, yet the method still returns true because the
            // insert itself ran.
            if (obj != null && int.TryParse(obj.ToString(), out var newId))
                model.Id = newId;
            return true;
        }

        /// <summary>
        /// Schreibt mehrere Mail-Metazeilen auf einmal. Gibt Anzahl tatsächlich neu eingefügter Zeilen zurück
        /// (bereits vorhandene werden stillschweigend übersprungen).
        /// </summary>
        public async Task<int> UpsertBatchAsync(int kontoId, IReadOnlyList<EmailReceivedModel> rows)
        {
            if (rows == null) return 0;
            var inserted = 0;
            // Rows go in one by one through AddIfNewAsync, each with its own connection and
            // duplicate check, and with no surrounding transaction. If a later row throws, the
            // earlier rows stay stored. Example: three rows, one of them already present, return
            // 2.
            foreach (var row in rows)
            {
                // The argument overwrites each row's own KontoId before the duplicate check, so
                // this account id is part of the key being tested.
                row.KontoId = kontoId;
                if (await AddIfNewAsync(row))
                    inserted++;
            }
            return inserted;
        }

        /// <summary>Liest alle EmailReceived-Zeilen einer Kunden-Akte, firma_id-gefiltert.</summary>
        public async Task<System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>> GetForKundeAsync(int kundeId)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // SELECT * is mapped by SqlModelMapper, so every table column reaches the model,
            // including text bodies. Rows come newest first, and id breaks ties between equal
            // dates.
            cmd.CommandText = @"
SELECT * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND kunde_id=@kunde_id
ORDER BY datum DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kunde_id", kundeId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailReceivedModel>(r));
            // The rows are copied into a new ObservableCollection; an unknown kundeId gives an
            // empty collection, not null.
            return new System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>(list);
        }

        /// <summary>Liest alle EmailReceived-Zeilen, die auf ein bestimmtes Dokument zeigen, firma_id-gefiltert.</summary>
        public async Task<System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>> GetForDokumentAsync(int dokumentId)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Same query shape as GetForKundeAsync, filtered on dokument_id instead of kunde_id,
            // with the same ordering and firm filter.
            cmd.CommandText = @"
SELECT * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND dokument_id=@dokument_id
ORDER BY datum DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@dokument_id", dokumentId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailReceivedModel>(r));
            return new System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>(list);
        }

        /// <summary>Liest die EmailReceived-Zeilen zu einer bestimmten Id-Liste, firma_id-gefiltert.</summary>
        public async Task<System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>> GetByIdsAsync(IReadOnlyCollection<int> ids)
        {
            var list = new List<EmailReceivedModel>();
            // A null or empty id list returns an empty collection without opening a connection.
            // This also avoids producing an empty IN () list, which SQL Server rejects as a syntax
            // error.
            if (ids == null || ids.Count == 0) return new System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>(list);

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            var paramNames = new List<string>();
            var i = 0;
            // One parameter is added per id, named @id0, @id1 … in enumeration order. For ids {5,
            // 9} the clause becomes id IN (@id0,@id1). SQL Server allows at most 2100 parameters
            // per command, which bounds how many ids one call can carry.
            foreach (var id in ids)
            {
                var name = "@id" + i++;
                paramNames.Add(name);
                cmd.Parameters.AddWithValue(name, id);
            }

            // Only generated parameter names go into the SQL text, never the id values themselves.
            // @firma_id is added after the list, which is fine because parameters are matched by
            // name.
            cmd.CommandText = $@"
SELECT * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND id IN ({string.Join(",", paramNames)})
ORDER BY datum DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailReceivedModel>(r));
            return new System.Collections.ObjectModel.ObservableCollection<EmailReceivedModel>(list);
        }

        /// <summary>Setzt die Link-Felder (kunde_id, dokument_id) einer Zeile — NULL löst den Link auf.</summary>
        public async Task UpdateLinkAsync(int id, int? kundeId, int? dokumentId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Both link columns are written on every call, so null for one of them clears that
            // link. To change only the customer link, pass the current document id as well. An id
            // of another firm matches no row and changes nothing, without raising an error.
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET kunde_id=@kunde_id, dokument_id=@dokument_id
WHERE firma_id=@firma_id AND Id=@id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@kunde_id", (object?)kundeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@dokument_id", (object?)dokumentId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        // ================== Lese-Methoden: Postfach-Liste / Suche / Cache-Sync ==================

        /// <summary>Mappt eine Postfach-Kopfzeile (HeaderCols) auf <see cref="EmailReceivedModel"/>. Wird von allen Header-Listenabfragen genutzt.</summary>
        private static EmailReceivedModel MapHeader(SqlDataReader r)
        {
            // MapHeaderSpalten reads the first 17 columns by position, so HeaderCols must keep
            // folder_path … folder_role at positions 0–16 in that order. Uid, Datum, IsSeen and
            // HasAttachments are read without a NULL check and must be non-null. Other text
            // columns fall back to "" or null, Status falls back to 0 and IsFavorite to false.
            var m = MapHeaderSpalten(r);
            // The four trailing columns id, firma_id, uidvalidity and konto_id are found by name,
            // and each is set only when projected and non-null. A projection that lacks them
            // therefore still maps, leaving those properties at their defaults.
            var iId = Spalte(r, "id");
            if (iId >= 0 && !r.IsDBNull(iId)) m.Id = r.GetInt32(iId);
            var iFirma = Spalte(r, "firma_id");
            if (iFirma >= 0 && !r.IsDBNull(iFirma)) m.FirmaId = r.GetInt32(iFirma);
            var iGen = Spalte(r, "uidvalidity");
            // Convert.ToInt64 over GetValue accepts both an int and a bigint column type.
            if (iGen >= 0 && !r.IsDBNull(iGen)) m.UidValidity = Convert.ToInt64(r.GetValue(iGen));
            var iKonto = Spalte(r, "konto_id");
            if (iKonto >= 0 && !r.IsDBNull(iKonto)) m.KontoId = r.GetInt32(iKonto);
            return m;
        }

        /// <summary>Spaltenindex eines Reader-Feldes per Name; -1 wenn nicht projiziert.</summary>
        private static int Spalte(SqlDataReader r, string name)
        {
            // Does a linear, case-insensitive scan over the reader's columns and returns the first
            // match, so a name projected twice resolves to its first position. MapHeader pays this
            // scan on every row, while SearchPageAsync caches the indexes it finds on the first
            // row.
            for (var i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Feste 17 Kopfspalten (folder_path … folder_role), bei jeder Header-Abfrage gleich projiziert.</summary>
        private static EmailReceivedModel MapHeaderSpalten(SqlDataReader r) => new EmailReceivedModel
        {
            FolderPath = r.IsDBNull(0) ? "" : r.GetString(0),
            Uid = r.GetInt64(1),
            EmailFrom = r.IsDBNull(2) ? "" : r.GetString(2),
            EmailFromName = r.IsDBNull(3) ? "" : r.GetString(3),
            Betreff = r.IsDBNull(4) ? "" : r.GetString(4),
            Datum = r.GetDateTime(5),
            IsSeen = r.GetBoolean(6),
            HasAttachments = r.GetBoolean(7),
            PreviewSnippet = r.IsDBNull(8) ? "" : r.GetString(8),
            ColorKey = r.IsDBNull(9) ? null : r.GetString(9),
            IsFavorite = !r.IsDBNull(10) && r.GetBoolean(10),
            GroupId = r.IsDBNull(11) ? (int?)null : r.GetInt32(11),
            Status = r.IsDBNull(12) ? 0 : r.GetInt32(12),
            AssigneeUserId = r.IsDBNull(13) ? (Guid?)null : r.GetGuid(13),
            AiCategory = r.IsDBNull(14) ? null : r.GetString(14),
            EmailTo = r.IsDBNull(15) ? "" : r.GetString(15),
            FolderRole = r.IsDBNull(16) ? "" : r.GetString(16),
        };

        /// <summary>
        /// Ordner eines Kontos mit Nachrichten- und Ungelesen-Zahl; eine Gruppierungsabfrage,
        /// nur leichte Kopfspalten (nie bodyText).
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedFolderInfo>> GetFoldersAsync(int kontoId)
        {
            var list = new List<EmailReceivedFolderInfo>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Grouping by path and role yields one row per distinct pair, so a folder stored under
            // two roles appears twice. Folders without rows do not appear at all. Example: three
            // rows, one with is_seen=0, give TotalCount 3 and UnreadCount 1.
            cmd.CommandText = @"
SELECT folder_path, folder_role, COUNT(*) AS total,
       SUM(CASE WHEN is_seen=0 THEN 1 ELSE 0 END) AS unread
FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND konto_id=@konto_id
GROUP BY folder_path, folder_role;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new EmailReceivedFolderInfo
                {
                    FolderPath = r.IsDBNull(0) ? "" : r.GetString(0),
                    FolderRole = r.IsDBNull(1) ? "" : r.GetString(1),
                    TotalCount = r.GetInt32(2),
                    UnreadCount = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                });
            return list;
        }

        /// <summary>
        /// Nachrichten-Kopfzeilen eines Ordners, jüngste zuerst, als Seite (take/skip).
        /// <c>OFFSET</c>/<c>FETCH</c> ist SQL-Server-spezifisch.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetHeadersAsync(int kontoId, string folderPath, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // OFFSET/FETCH pages over the datum/id order, and the id key keeps rows with equal
            // dates in a fixed order so pages do not overlap. Example: take 50, skip 100 returns
            // rows 101–150. Unlike SearchPageAsync, take and skip are passed without clamping.
            cmd.CommandText = $@"
SELECT {HeaderCols} FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path
ORDER BY datum DESC, id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            // A null folder path is bound as '', which matches rows stored with an empty path but
            // not rows whose folder_path is NULL.
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@skip", skip);
            cmd.Parameters.AddWithValue("@take", take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        /// <summary>Einzelne Mail per (konto, ordner, uid) aus dem Cache; null wenn nicht vorhanden.</summary>
        public async Task<EmailReceivedModel?> GetByUidAsync(int kontoId, string folderPath, long uid)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Without uidvalidity and without ORDER BY, TOP 1 picks an unspecified row when
            // several generations share this uid in the folder. The overload below pins the
            // generation.
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<EmailReceivedModel>(r) : null;
        }

        /// <summary>Einzelne Mail per (konto, ordner, uid, uidvalidity) aus dem Cache; null wenn nicht vorhanden.</summary>
        public async Task<EmailReceivedModel?> GetByUidAsync(int kontoId, string folderPath, long uid, long uidValidity)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Filters on the same five columns that AddIfNewAsync uses as its duplicate key, so it
            // finds exactly the row that check would report.
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<EmailReceivedModel>(r) : null;
        }

        /// <summary>
        /// Volltext-Suche eines Ordners (Betreff/Absender/Text). Die reichere Suche über
        /// mehrere Ordner ist <see cref="SearchPageAsync"/>.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> SearchAsync(int kontoId, string folderPath, string query, int take)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // TOP (@take) limits the result without paging. The three LIKE tests share one
            // pattern, and bodyText is searched but not returned because only HeaderCols are
            // selected.
            cmd.CommandText = $@"
SELECT TOP (@take) {HeaderCols} FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path
  AND (betreff LIKE @q OR emailFrom LIKE @q OR bodyText LIKE @q)
ORDER BY datum DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@take", take);
            // The query is wrapped as %query%, so "rechnung" becomes %rechnung%, and % or _ inside
            // query act as LIKE wildcards. A null query gives %%, which matches any non-NULL value
            // in the three columns.
            cmd.Parameters.AddWithValue("@q", "%" + query + "%");
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        // ---- Status-Updates ----

        public async Task SetSeenAsync(int kontoId, string folderPath, long uid, bool seen)
        {
            // Without uidvalidity the update reaches every stored generation of this uid in the
            // folder. A uid that is not stored is not an error; zero rows simply change.
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_seen=@seen
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@seen", seen);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The same update restricted to one uidvalidity generation, addressing rows by the
        /// five-column key AddIfNewAsync checks.
        /// </summary>
        public async Task SetSeenAsync(int kontoId, string folderPath, long uid, long uidValidity, bool seen)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_seen=@seen
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@seen", seen);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>UIDs aller als ungelesen geführten Zeilen eines Ordners (<see cref="IEmailReceivedRepository.GetUnseenUidsAsync"/>).</summary>
        public async Task<IReadOnlyList<long>> GetUnseenUidsAsync(int kontoId, string folderPath)
        {
            var list = new List<long>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Reads every generation of the folder, so a uid stored under two uidvalidity values
            // can appear twice. Without ORDER BY the result order is unspecified.
            cmd.CommandText = @"SELECT uid FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND is_seen=0;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(Convert.ToInt64(r.GetValue(0)));
            return list;
        }

        /// <summary>
        /// Only rows still unseen are written; the end state equals setting every row of the folder
        /// to seen, with fewer rows touched.
        /// </summary>
        public async Task SetAllSeenAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_seen=1
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND is_seen=0;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Deletes this uid in every uidvalidity generation of the folder; the overload below
        /// deletes a single generation.
        /// </summary>
        public async Task RemoveAsync(int kontoId, string folderPath, long uid)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The generation-specific delete, which leaves rows of other uidvalidity values with the
        /// same uid in place.
        /// </summary>
        public async Task RemoveAsync(int kontoId, string folderPath, long uid, long uidValidity)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Verschiebt eine Zeile auf Zielordner, -rolle, -uid und -uidvalidity (<see cref="IEmailReceivedRepository.VerschiebeAsync"/>).
        /// Steht auf dem Ziel schon eine Zeile, bleibt die Quelle unangetastet und das Ergebnis ist false.
        /// </summary>
        public async Task<bool> VerschiebeAsync(int kontoId, string folderPath, long uid, long uidValidity,
            string zielPfad, string zielRolle, long zielUid, long zielUidValidity)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            // One UPDATE both tests the target and moves the row, so there is no separate read
            // that could go stale. Moving rewrites the key columns in place, which means id and
            // all other columns travel with the row. The trailing SELECT @@ROWCOUNT returns how
            // many rows the UPDATE changed.
            using var cmd = con.CreateCommand();
            // die Ziel-Bedingung unter einem UPDLOCK: eine parallel dazwischengekommene Zeile auf dem Ziel
            // liesse sonst dessen Unique-Index 2601 werfen
            cmd.CommandText = @"UPDATE dbo.EmailReceived
SET folder_path=@ziel_pfad, folder_role=@ziel_rolle, uid=@ziel_uid, uidvalidity=@ziel_uidvalidity
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity
  AND NOT EXISTS (SELECT 1 FROM dbo.EmailReceived z WITH (UPDLOCK, HOLDLOCK)
                  WHERE z.firma_id=@firma_id AND z.konto_id=@konto_id AND z.folder_path=@ziel_pfad
                    AND z.uid=@ziel_uid AND z.uidvalidity=@ziel_uidvalidity);
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            // Target path and role fall back to '' like the source path; zielRolle replaces the
            // source row's folder_role.
            cmd.Parameters.AddWithValue("@ziel_pfad", zielPfad ?? "");
            cmd.Parameters.AddWithValue("@ziel_rolle", zielRolle ?? "");
            cmd.Parameters.AddWithValue("@ziel_uid", zielUid);
            cmd.Parameters.AddWithValue("@ziel_uidvalidity", zielUidValidity);
            // SQL Server error numbers 2601 and 2627 are duplicate-key violations of a unique
            // index and of a unique or primary-key constraint. Both become false, and any other
            // SqlException propagates.
            try
            {
                // Any row count other than 1 reads as not moved. Example: source present and
                // target free gives 1, so true. Source missing, or the target already holding that
                // uid in that generation, gives 0, so false.
                return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
            }
            catch (SqlException e) when (e.Number == 2601 || e.Number == 2627)
            {
                // Ziel schon belegt: die Quelle bleibt unangetastet
                return false;
            }
        }

        /// <summary>
        /// Removes every row of the folder across all uidvalidity generations; rows in other
        /// folders or accounts stay.
        /// </summary>
        public async Task RemoveFolderAsync(int kontoId, string folderPath)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"DELETE FROM dbo.EmailReceived
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A null colorKey is stored as NULL, which MapHeaderSpalten reads back as a null ColorKey.
        /// </summary>
        public async Task SetColorAsync(int kontoId, string folderPath, long uid, string? colorKey)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET color_key=@color_key
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@color_key", (object?)colorKey ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same as the overload above, limited to the given uidvalidity generation.
        /// </summary>
        public async Task SetColorAsync(int kontoId, string folderPath, long uid, long uidValidity, string? colorKey)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET color_key=@color_key
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@color_key", (object?)colorKey ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The flag written here is what GetFavoritesAsync and the Favorites and NurFavoriten
        /// search options filter on with is_favorite=1.
        /// </summary>
        public async Task SetFavoriteAsync(int kontoId, string folderPath, long uid, bool favorite)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_favorite=@fav
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@fav", favorite);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetFavoriteAsync(int kontoId, string folderPath, long uid, long uidValidity, bool favorite)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET is_favorite=@fav
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@fav", favorite);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A null groupId stores NULL, and such a row no longer shows in GetByGroupsAsync because
        /// NULL never matches an IN list.
        /// </summary>
        public async Task SetGroupAsync(int kontoId, string folderPath, long uid, int? groupId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET group_id=@group_id
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@group_id", (object?)groupId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same as the overload above, limited to the given uidvalidity generation.
        /// </summary>
        public async Task SetGroupAsync(int kontoId, string folderPath, long uid, long uidValidity, int? groupId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET group_id=@group_id
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@group_id", (object?)groupId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Favoriten über alle Ordner eines Kontos, jüngste zuerst (Paging take/skip).</summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetFavoritesAsync(int kontoId, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // There is no folder filter here: favourites of all folders of the account share one
            // page sequence, in the same newest-first order as the folder lists.
            cmd.CommandText = $@"
SELECT {HeaderCols} FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND konto_id=@konto_id AND is_favorite=1
ORDER BY datum DESC, id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@skip", skip);
            cmd.Parameters.AddWithValue("@take", take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }
        // ================== Status / Zuweisung → Workflow-Ansichten ==================

        public async Task SetStatusAsync(int kontoId, string folderPath, long uid, int status)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // status is stored as given, with no range check. GetByStatusAsync and the search
            // filter on the same int, and MapHeaderSpalten reads NULL as 0.
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET status=@status
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@status", status);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Same as the overload above, limited to the given uidvalidity generation.
        /// </summary>
        public async Task SetStatusAsync(int kontoId, string folderPath, long uid, long uidValidity, int status)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET status=@status
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@status", status);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetAssigneeAsync(int kontoId, string folderPath, long uid, Guid? userId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // A null userId stores NULL and clears the assignment; MapHeaderSpalten reads it back
            // as a null AssigneeUserId.
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET assignee_user_id=@assignee
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            // UNIQUEIDENTIFIER — als Guid binden, kein GUID-String-Übergang.
            cmd.Parameters.Add("@assignee", SqlDbType.UniqueIdentifier).Value = (object?)userId ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetAssigneeAsync(int kontoId, string folderPath, long uid, long uidValidity, Guid? userId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET assignee_user_id=@assignee
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            // UNIQUEIDENTIFIER — als Guid binden, kein GUID-String-Übergang.
            cmd.Parameters.Add("@assignee", SqlDbType.UniqueIdentifier).Value = (object?)userId ?? DBNull.Value;
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Mails eines Ordners mit gegebenem Workflow-Status, jüngste zuerst, als Seite.</summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetByStatusAsync(int kontoId, string folderPath,
            int status, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Same paging and ordering as GetHeadersAsync, with the additional status filter.
            cmd.CommandText = $@"
SELECT {HeaderCols} FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND status=@status
ORDER BY datum DESC, id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@skip", skip);
            cmd.Parameters.AddWithValue("@take", take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        /// <summary>
        /// Mails der Gruppen-Smart-Ordner: Mails, deren group_id in <paramref name="groupIds"/> liegt,
        /// tenant-weit und über alle Konten, jüngste zuerst, ordner-übergreifend als Seite (take/skip).
        /// Kein Konto-/Ordner-Filter by design — der Gruppen-Ordner aggregiert konto-übergreifend.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetByGroupsAsync(IReadOnlyList<int> groupIds,
            int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            // A null or empty list returns an empty list before any connection opens, which also
            // avoids an invalid empty IN ().
            if (groupIds == null || groupIds.Count == 0) return list;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            // IN-Liste als parametrisierte Werte.
            var p = new System.Collections.Generic.List<string>();
            // Example: groupIds [3, 8] give group_id IN (@g0,@g1) with @g0=3 and @g1=8.
            for (var i = 0; i < groupIds.Count; i++)
            {
                p.Add("@g" + i);
                cmd.Parameters.AddWithValue("@g" + i, groupIds[i]);
            }
            cmd.CommandText = $@"
SELECT {HeaderCols} FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND group_id IN ({string.Join(",", p)})
ORDER BY datum DESC, id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@skip", skip);
            cmd.Parameters.AddWithValue("@take", take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var m = MapHeader(r);
                // Gruppen-Ordner sind konto-übergreifend → jede Mail trägt ihre Konto-Id.
                var idxKonto = r.GetOrdinal("konto_id");
                m.KontoId = r.IsDBNull(idxKonto) ? 0 : r.GetInt32(idxKonto);
                list.Add(m);
            }
            return list;
        }

        /// <summary>
        /// Setzt <c>konto_id</c> per Backfill für bestehende Zeilen.
        /// Übernimmt den übergebenen <paramref name="kontoId"/>; selektiert nur die firma_id-eigenen
        /// Zeilen. Idempotent — nur Zeilen mit <c>konto_id=0</c> werden gefüllt.
        /// </summary>
        public async Task BackfillKontoIdAsync(int kontoId)
        {
            // A non-positive id returns early, so 0 is never written into the rows being filled.
            if (kontoId <= 0) return;
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Every firm row still at konto_id=0 receives this one account, whatever its folder.
            // Example: rows at 0 are filled with 7, and a following call with 9 then updates zero
            // rows.
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET konto_id=@konto_id
WHERE firma_id=@firma_id AND konto_id=0;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---- KI-Analyse ----

        public async Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid,
            string? category, string? dataJson, string? lang)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // All three AI columns are overwritten together, and ai_analyzed_at is stamped with
            // the server's UTC time. Null arguments store NULL, so a call with three nulls clears
            // the analysis but still sets the timestamp.
            cmd.CommandText = @"UPDATE dbo.EmailReceived
SET ai_category=@cat, ai_data_json=@daten, ai_lang=@lang, ai_analyzed_at=SYSUTCDATETIME()
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@cat", (object?)category ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@daten", (object?)dataJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lang", (object?)lang ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetKiAnalyseAsync(int kontoId, string folderPath, long uid, long uidValidity,
            string? category, string? dataJson, string? lang)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived
SET ai_category=@cat, ai_data_json=@daten, ai_lang=@lang, ai_analyzed_at=SYSUTCDATETIME()
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@cat", (object?)category ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@daten", (object?)dataJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lang", (object?)lang ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, string? summary)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Only ai_summary_text changes; ai_analyzed_at and the other AI columns stay as they
            // are.
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET ai_summary_text=@summary
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@summary", (object?)summary ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetKiSummaryAsync(int kontoId, string folderPath, long uid, long uidValidity, string? summary)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"UPDATE dbo.EmailReceived SET ai_summary_text=@summary
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND uid=@uid AND uidvalidity=@uidvalidity;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            cmd.Parameters.AddWithValue("@uidvalidity", uidValidity);
            cmd.Parameters.AddWithValue("@summary", (object?)summary ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Mails eines Ordners mit gegebener KI-Kategorie, jüngste zuerst, als Seite (take/skip).</summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> GetByAiCategoryAsync(int kontoId,
            string folderPath, string category, int take, int skip)
        {
            var list = new List<EmailReceivedModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // ai_category sitzt an Position 14 in HeaderCols.
            cmd.CommandText = $@"
SELECT {HeaderCols} FROM dbo.EmailReceivedCurrent
WHERE firma_id=@firma_id AND konto_id=@konto_id AND folder_path=@folder_path AND ai_category=@cat
ORDER BY datum DESC, id DESC
OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@folder_path", folderPath ?? "");
            // A null category is compared as '', so it matches rows with an empty ai_category and
            // not rows where it is NULL.
            cmd.Parameters.AddWithValue("@cat", category ?? "");
            cmd.Parameters.AddWithValue("@skip", skip);
            cmd.Parameters.AddWithValue("@take", take);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(MapHeader(r));
            return list;
        }

        /// <summary>
        /// Suche über den gewählten Bereich: jüngste zuerst, je Begriff mit allen Varianten
        /// gegen Betreff, Absender, Empfänger, Kopie, Anhangname und Mailtext.
        /// </summary>
        public async Task<IReadOnlyList<EmailReceivedModel>> SearchPageAsync(EmailSearchScope scope, string query, int take, int skip)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            // The WHERE clause is collected as AND-joined fragments, and each fragment's
            // parameters are added to cmd at the same moment. The firm condition comes first, so
            // no search leaves the current firm.
            var where = new List<string> { "firma_id=@firma" };
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            // When the scope's area is an empty list (groups, folders, accounts or paths), the
            // search returns an empty list without running a query.
            if (!BereichBedingungen(scope, cmd, where)) return new List<EmailReceivedModel>();
            if (scope.Status.HasValue) { where.Add("status=@status"); cmd.Parameters.AddWithValue("@status", scope.Status.Value); }
            if (!string.IsNullOrEmpty(scope.Category)) { where.Add("ai_category=@category"); cmd.Parameters.AddWithValue("@category", scope.Category); }
            // ISNULL turns a NULL role into '' so rows without a role are kept. A plain NOT IN
            // against NULL evaluates to unknown and would drop them.
            if (scope.OhnePapierkorbUndSpam) where.Add("ISNULL(folder_role,'') NOT IN ('Trash','Junk')");
            // Von is inclusive and Bis exclusive, so adjacent ranges never share a row. Example:
            // Von at midnight of day D and Bis at midnight of D+1 covers exactly day D.
            if (scope.Von.HasValue) { where.Add("datum>=@von"); cmd.Parameters.AddWithValue("@von", scope.Von.Value); }
            if (scope.Bis.HasValue) { where.Add("datum<@bis"); cmd.Parameters.AddWithValue("@bis", scope.Bis.Value); }
            if (scope.NurUngelesen) where.Add("is_seen=0");
            if (scope.NurMitAnhang) where.Add("has_attachments=1");
            if (scope.NurFavoriten) where.Add("is_favorite=1");

            // Each term from EmailSuchAnfrage.Zerlege is paired with its position, which keeps its
            // parameter names unique. Terms are ANDed with each other, while variants and fields
            // within one term are ORed. Example: two terms give (…@w0_…) AND (…@w1_…).
            foreach (var (begriff, nummer) in EmailSuchAnfrage.Zerlege(query, scope.Felder).Select((b, i) => (b, i)))
            {
                var wort = WortBedingungen(begriff, nummer, cmd);
                // A term whose field flags select nothing yields no conditions and is left out
                // rather than adding an empty ().
                if (wort.Count > 0) where.Add("(" + string.Join(" OR ", wort) + ")");
            }

            // Paging is clamped: a negative skip becomes 0 and a take below 1 becomes 1, since
            // FETCH NEXT needs a positive count.
            cmd.Parameters.AddWithValue("@skip", Math.Max(0, skip));
            cmd.Parameters.AddWithValue("@take", Math.Max(1, take));
            // The three extra columns come after HeaderCols, so positions 0–16 stay where
            // MapHeader reads them, and bodyText is returned in full for this search.
            cmd.CommandText = $"SELECT {HeaderCols}, emailCc, attachmentsJson, bodyText FROM dbo.EmailReceivedCurrent WHERE {string.Join(" AND ", where)} ORDER BY datum DESC, id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
            var result = new List<EmailReceivedModel>();
            using var reader = await cmd.ExecuteReaderAsync();
            int iCc = -1, iAnhaenge = -1, iText = -1;
            while (await reader.ReadAsync())
            {
                // Column indexes are looked up on the first row and reused. Because the test is
                // iCc < 0, the lookup repeats on later rows only if emailCc was not found.
                if (iCc < 0) { iCc = Spalte(reader, "emailCc"); iAnhaenge = Spalte(reader, "attachmentsJson"); iText = Spalte(reader, "bodyText"); }
                var m = MapHeader(reader);
                // weitere SELECT-Spalten als HeaderCols sitzen hinter den Kopfzeilenspalten —
                // nach Namen gesucht, nicht auf die Projektionslänge spekuliert
                m.EmailCc = iCc >= 0 && !reader.IsDBNull(iCc) ? reader.GetString(iCc) : "";
                // Missing attachment data defaults to "[]", an empty JSON array, rather than an
                // empty string.
                m.AttachmentsJson = iAnhaenge >= 0 && !reader.IsDBNull(iAnhaenge) ? reader.GetString(iAnhaenge) : "[]";
                m.BodyText = iText >= 0 && !reader.IsDBNull(iText) ? reader.GetString(iText) : "";
                result.Add(m);
            }
            return result;
        }

        /// <summary>
        /// Adds the area conditions and returns false when the chosen area is an empty list.
        /// Precedence is GroupIds, then Ordner, then KontoIds or the single KontoId. The group and
        /// Ordner branches return at once, so Favorites, AlleOrdner and the folder settings apply
        /// only to the account branches.
        /// </summary>
        private static bool BereichBedingungen(EmailSearchScope scope, SqlCommand cmd, List<string> where)
        {
            // Gruppenansicht: der Bereich sind die Gruppen — Konto und Ordner spielen keine Rolle
            if (scope.GroupIds != null)
            {
                if (scope.GroupIds.Count == 0) return false;
                // Select is lazy, so the parameters are added while string.Join enumerates the
                // names, exactly once. Enumerating names a second time would add every parameter
                // again.
                var names = scope.GroupIds.Select((id, i) => { var n = "@g" + i; cmd.Parameters.AddWithValue(n, id); return n; });
                where.Add("group_id IN (" + string.Join(",", names) + ")");
                return true;
            }
            // verteilter Inbox: mehrere Ordner in einer Abfrage — OR über konto/ordner-Paare
            if (scope.Ordner != null)
            {
                if (scope.Ordner.Count == 0) return false;
                // Each pair gets @ok{i} and @of{i}. Example: two folders give ((konto_id=@ok0 AND
                // folder_path=@of0) OR (konto_id=@ok1 AND folder_path=@of1)).
                var paare = scope.Ordner.Select((o, i) => {
                    cmd.Parameters.AddWithValue("@ok" + i, o.KontoId);
                    cmd.Parameters.AddWithValue("@of" + i, o.FolderPath ?? "");
                    return $"(konto_id=@ok{i} AND folder_path=@of{i})"; });
                where.Add("(" + string.Join(" OR ", paare) + ")");
                return true;
            }
            // mehrere Konten oder ein einzelnes Konto
            if (scope.KontoIds != null)
            {
                // An empty KontoIds list returns false. A null list falls back to the single
                // scope.KontoId, and repeated ids are dropped, so [4, 4, 6] binds @k0=4 and @k1=6.
                if (scope.KontoIds.Count == 0) return false;
                var nr = 0;
                var namen = scope.KontoIds.Distinct().Select(id => { var n = "@k" + nr++; cmd.Parameters.AddWithValue(n, id); return n; });
                where.Add("konto_id IN (" + string.Join(",", namen) + ")");
            }
            else { where.Add("konto_id=@konto"); cmd.Parameters.AddWithValue("@konto", scope.KontoId); }
            // Favorites replaces the folder condition entirely and covers all folders of the
            // selected accounts; AlleOrdner likewise adds no folder condition.
            if (scope.Favorites) where.Add("is_favorite=1");
            else if (!scope.AlleOrdner)
            {
                if (scope.FolderPaths != null)
                {
                    // An empty path list returns false. A null list falls back to the single
                    // FolderPath, where null is compared as ''.
                    if (scope.FolderPaths.Count == 0) return false;
                    var nr = 0;
                    // Paths are de-duplicated with ordinal comparison, so paths differing only in
                    // case remain separate parameters.
                    var namen = scope.FolderPaths.Distinct(StringComparer.Ordinal).Select(p => { var n = "@f" + nr++; cmd.Parameters.AddWithValue(n, p ?? ""); return n; });
                    where.Add("folder_path IN (" + string.Join(",", namen) + ")");
                }
                else { where.Add("folder_path=@folder"); cmd.Parameters.AddWithValue("@folder", scope.FolderPath ?? ""); }
            }
            return true;
        }

        /// <summary>
        /// Ein Begriff mit allen Varianten: liefert die OR-Teilbedingungen je Variante und Feld,
        /// die der Aufrufer als Block klammert.
        /// </summary>
        private static List<string> WortBedingungen(EmailSuchBegriff begriff, int nummer, SqlCommand cmd)
        {
            var bedingungen = new List<string>();
            // For each variant v, one pattern @w{nummer}_{v} is shared by all text fields, and
            // attachments get their own filename pattern @d{nummer}_{v}. Example: two variants
            // with Betreff and Absender selected give six conditions, namely betreff,
            // emailFromName and emailFrom for each variant.
            for (var v = 0; v < begriff.Varianten.Count; v++)
            {
                var name = $"@w{nummer}_{v}";
                // The conditions below declare ESCAPE '~', so the patterns built by
                // EmailSuchMuster and this escape character have to agree.
                cmd.Parameters.AddWithValue(name, EmailSuchMuster.SqlEnthaelt(begriff.Varianten[v]));
                if ((begriff.Felder & EmailSuchFelder.Betreff) != 0) bedingungen.Add("betreff LIKE " + name + " ESCAPE '~'");
                if ((begriff.Felder & EmailSuchFelder.Absender) != 0) { bedingungen.Add("emailFromName LIKE " + name + " ESCAPE '~'"); bedingungen.Add("emailFrom LIKE " + name + " ESCAPE '~'"); }
                if ((begriff.Felder & EmailSuchFelder.Empfaenger) != 0) { bedingungen.Add("emailTo LIKE " + name + " ESCAPE '~'"); bedingungen.Add("emailCc LIKE " + name + " ESCAPE '~'"); }
                if ((begriff.Felder & EmailSuchFelder.Text) != 0) bedingungen.Add("bodyText LIKE " + name + " ESCAPE '~'");
                if ((begriff.Felder & EmailSuchFelder.Anhaenge) != 0)
                {
                    var dn = $"@d{nummer}_{v}";
                    cmd.Parameters.AddWithValue(dn, EmailSuchMuster.SqlDateiname(begriff.Varianten[v]));
                    bedingungen.Add("attachmentsJson LIKE " + dn + " ESCAPE '~'");
                }
            }
            return bedingungen;
        }

        /// <summary>
        /// Gleicht einen Ordnerstand am Server ab: im abgerufenen UID-Bereich fehlende Zeilen werden entfernt,
        /// abweichende Lesezeichen berichtigt.
        /// </summary>
        /// <param name="seen">uid → abgerufenes Lesezeichen.</param>
        public async Task ReconcileFolderAsync(int kontoId, string folderPath, long uidValidity, IReadOnlyDictionary<long, bool> seen)
        {
            // A generation of 0 or below is rejected before anything is read or changed.
            if (uidValidity <= 0) throw new ArgumentOutOfRangeException(nameof(uidValidity));

            var rows = new List<EmailReceivedModel>();
            var skip = 0;
            while (true)
            {
                // All header rows of the folder are loaded first, in pages of 500 with each page
                // on its own connection, before the transaction starts. The transaction therefore
                // covers only the writes.
                var page = await GetHeadersAsync(kontoId, folderPath, 500, skip);
                if (page.Count == 0) break;
                rows.AddRange(page);
                skip += page.Count;
            }

            using var con = _connectionFactory();
            await con.OpenAsync();
            // All updates and deletes share one transaction that is committed after the loop. If
            // any statement throws, the transaction is disposed without commit and rolled back,
            // and the stored folder stays as it was.
            using var tx = con.BeginTransaction();
            foreach (var row in rows)
            {
                // nur Zeilen derselben Ordnergeneration beurteilen — ältere bleiben unangetastet
                if (row.UidValidity != uidValidity) continue;

                var soll = false;
                var inWelle = row.UidValidity == uidValidity && seen.TryGetValue(row.Uid, out soll);
                // A row missing from seen is deleted only when its uid is at most the highest
                // fetched uid; an empty map gives the limit 0. Example with seen {10: true, 12:
                // false}: uid 11 is deleted, uid 15 is kept, and uid 10 stored unseen is set to
                // seen.
                if (!inWelle && row.Uid > seen.Keys.DefaultIfEmpty(0).Max()) continue; // oberhalb des abgerufenen Bereichs

                if (inWelle && row.IsSeen == soll) continue; // schon richtig

                using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // The write addresses the row by id together with firm, account and generation, so
                // a row whose uidvalidity changed after the read no longer matches and is left
                // alone.
                cmd.CommandText = (inWelle
                    ? "UPDATE dbo.EmailReceived SET is_seen=@seen"
                    : "DELETE FROM dbo.EmailReceived") + " WHERE firma_id=@firma AND konto_id=@konto AND id=@id AND uidvalidity=@generation";
                cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@konto", kontoId);
                cmd.Parameters.AddWithValue("@id", row.Id);
                cmd.Parameters.AddWithValue("@generation", row.UidValidity);
                if (inWelle) cmd.Parameters.AddWithValue("@seen", soll);
                await cmd.ExecuteNonQueryAsync();
            }
            tx.Commit();
        }
    }
}
