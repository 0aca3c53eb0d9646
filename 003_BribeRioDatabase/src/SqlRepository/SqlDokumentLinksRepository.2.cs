/*
 * Stores and reads links between documents in the dokument_links table on SQL Server, with every
 * query limited to one firma_id. Each public method opens and disposes its own connection from the
 * injected factory, except AddLinkInTransactionAsync, which runs on the caller's connection and
 * transaction. Single-table reads map rows through ReadLink, and the chain walks call
 * GetParentsAsync or GetChildrenAsync once per step, so each step is a separate round trip.
 * GetMahnungHistoryForRechnungAsync reads link IDs first and then the matching documents on the
 * same connection. The user-id provider is read only when AddLinkAsync gets no user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Stateless apart from the three delegates, so one instance can serve many calls; each call
    /// gets a new connection and reads the current context.
    /// </summary>
    public sealed class SqlDokumentLinksRepository : IDokumentLinksRepository
    {
        /// <summary>
        /// Called once per public method; the repository opens and disposes each connection it gets
        /// from here.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        // Tabellen
        private const string TblLinks = "dbo.dokument_links";
        /// <summary>
        /// Interpolated into the Mahnung document query as a fixed constant; the values in that
        /// query still go in as parameters.
        /// </summary>
        private const string TblDokumente = "dbo.Dokumente";

        /// <summary>
        /// Only null delegates are rejected here; the providers themselves are not called until a
        /// method needs them.
        /// </summary>
        public SqlDokumentLinksRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Throws if no user is set or the user is Guid.Empty, so callers never get an empty GUID
        /// back. The firma from the provider is returned as well, but AddLinkAsync takes only the
        /// user from it.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId is null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return (firmaId, userId.Value);
        }

        public async Task AddLinkAsync(int firmaId, int fromDokId, int toDokId, string linkType, Guid? userId = null, string? metaJson = null)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));
            // Null, empty and whitespace link types all throw ArgumentNullException, not an
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(linkType)) throw new ArgumentNullException(nameof(linkType));

            // created_by_user_id ist NOT NULL → immer setzen
            userId ??= GetCtx().userId;

            // Both the duplicate check and the insert run on this one connection, with no
            // transaction around them.
            using var con = _connectionFactory();
            await con.OpenAsync();

            // verhindert Duplikate (nur 1x pro Triple)
            using (var check = con.CreateCommand())
            {
                // Looks for a row with the same firma, from, to and type; a link of another type
                // between the same two documents does not count as a duplicate.
                check.CommandText = @"
SELECT TOP 1 1
FROM dbo.dokument_links
WHERE firma_id=@firma_id
  AND from_dokument_id=@from_id
  AND to_dokument_id=@to_id
  AND link_type=@type;";
                check.Parameters.AddWithValue("@firma_id", firmaId);
                check.Parameters.AddWithValue("@from_id", fromDokId);
                check.Parameters.AddWithValue("@to_id", toDokId);
                check.Parameters.AddWithValue("@type", linkType);

                var exists = await check.ExecuteScalarAsync();
                // An existing link makes the call a silent no-op: no exception, and the stored
                // meta_json and user are left as they are.
                if (exists is not null) return;
            }

            using var cmd = con.CreateCommand();
            // created_at is set by the server with SYSUTCDATETIME, so the stored time is UTC
            // server time and not the caller's clock.
            cmd.CommandText = @"
INSERT INTO dbo.dokument_links
(firma_id, from_dokument_id, to_dokument_id, link_type, created_at, created_by_user_id, meta_json)
VALUES
(@firma_id, @from_id, @to_id, @type, SYSUTCDATETIME(), @user_id, @meta);";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@from_id", fromDokId);
            cmd.Parameters.AddWithValue("@to_id", toDokId);
            cmd.Parameters.AddWithValue("@type", linkType);
            cmd.Parameters.AddWithValue("@user_id", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@meta", (object?)metaJson ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Unlike AddLinkAsync, this does not fall back to the context user and always writes
        /// meta_json as NULL; the caller owns the connection and transaction, including commit or
        /// rollback.
        /// </summary>
        public async Task AddLinkInTransactionAsync(
            int firmaId, int fromDokId, int toDokId, string linkType, Guid? userId,
            SqlConnection con, SqlTransaction tx)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));
            if (string.IsNullOrWhiteSpace(linkType)) throw new ArgumentNullException(nameof(linkType));
            if (con == null) throw new ArgumentNullException(nameof(con));
            if (tx == null) throw new ArgumentNullException(nameof(tx));

            // Duplicate-Check im gleichen Tx (gegen Gleichzeitigkeit)
            using (var check = con.CreateCommand())
            {
                // Both commands must be tied to tx, because SqlClient refuses to run a command on
                // a connection with a pending transaction unless the command is enlisted in it.
                check.Transaction = tx;
                check.CommandText = @"
SELECT TOP 1 1
FROM dbo.dokument_links
WHERE firma_id=@firma_id
  AND from_dokument_id=@from_id
  AND to_dokument_id=@to_id
  AND link_type=@type;";
                check.Parameters.AddWithValue("@firma_id", firmaId);
                check.Parameters.AddWithValue("@from_id", fromDokId);
                check.Parameters.AddWithValue("@to_id", toDokId);
                check.Parameters.AddWithValue("@type", linkType);

                var exists = await check.ExecuteScalarAsync();
                if (exists is not null) return;
            }

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.dokument_links
(firma_id, from_dokument_id, to_dokument_id, link_type, created_at, created_by_user_id, meta_json)
VALUES
(@firma_id, @from_id, @to_id, @type, SYSUTCDATETIME(), @user_id, NULL);";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@from_id", fromDokId);
            cmd.Parameters.AddWithValue("@to_id", toDokId);
            cmd.Parameters.AddWithValue("@type", linkType);
            // A null userId is sent as DBNull here, since no context user is filled in on this
            // path.
            cmd.Parameters.AddWithValue("@user_id", (object?)userId ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }


        /// <summary>
        /// Returns the number of deleted rows. A null or whitespace linkType removes every link
        /// type between the two documents; for example links 5→8 of types A and B give 2, while
        /// linkType A gives 1.
        /// </summary>
        public async Task<int> RemoveLinkAsync(int firmaId, int fromDokId, int toDokId, string? linkType = null)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            var sb = new StringBuilder();
            sb.Append("DELETE FROM dbo.dokument_links WHERE firma_id=@firma_id AND from_dokument_id=@from_id AND to_dokument_id=@to_id");
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@from_id", fromDokId);
            cmd.Parameters.AddWithValue("@to_id", toDokId);

            // The type filter and its parameter are added together, so the SQL never refers to
            // @type without a value for it.
            if (!string.IsNullOrWhiteSpace(linkType))
            {
                sb.Append(" AND link_type=@type");
                cmd.Parameters.AddWithValue("@type", linkType);
            }

            sb.Append(';');
            cmd.CommandText = sb.ToString();

            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the links whose from side is dokId, newest first; ReadLink depends on the column
        /// order of this SELECT.
        /// </summary>
        public async Task<List<DokumentLink>> GetParentsAsync(int firmaId, int dokId)
        {
            var list = new List<DokumentLink>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT
    id,
    firma_id,
    from_dokument_id,
    to_dokument_id,
    link_type,
    created_at,
    created_by_user_id,
    meta_json
FROM dbo.dokument_links
WHERE firma_id=@firma_id AND from_dokument_id=@dokId
ORDER BY created_at DESC;";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@dokId", dokId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(ReadLink(r));

            return list;
        }

        /// <summary>
        /// Mirror of GetParentsAsync: returns the links whose to side is dokId, newest first.
        /// </summary>
        public async Task<List<DokumentLink>> GetChildrenAsync(int firmaId, int dokId)
        {
            var list = new List<DokumentLink>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT
    id,
    firma_id,
    from_dokument_id,
    to_dokument_id,
    link_type,
    created_at,
    created_by_user_id,
    meta_json
FROM dbo.dokument_links
WHERE firma_id=@firma_id AND to_dokument_id=@dokId
ORDER BY created_at DESC;";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@dokId", dokId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(ReadLink(r));

            return list;
        }

        /// <summary>
        /// Follows one link per step: from the current document it takes the newest link where that
        /// document is the from side and moves to that link's to document. A maxDepth of zero or
        /// less is raised to 1, so at most maxDepth links come back.
        /// </summary>
        public async Task<List<DokumentLink>> GetChainUpAsync(int firmaId, int dokId, int maxDepth = 25)
        {
            if (maxDepth <= 0) maxDepth = 1;

            var result = new List<DokumentLink>();
            var visited = new HashSet<int>();

            var current = dokId;

            for (int depth = 0; depth < maxDepth; depth++)
            {
                if (current <= 0) break;
                // The visited set stops the walk at a cycle; with links 5→8 and 8→5 starting at 5,
                // the result is the two links and the walk ends when 5 comes up again.
                if (!visited.Add(current)) break;

                var parents = await GetParentsAsync(firmaId, current);
                if (parents.Count == 0) break;

                // Kette nach oben: bei Mehrfach-Parents nehmen wir den neuesten Link
                var next = parents.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                if (next is null) break;

                result.Add(next);
                current = next.ToDokumentId;
            }

            return result;
        }

        /// <summary>
        /// Breadth-first walk over links whose to side is the current document, moving on to each
        /// link's from document. Depth counts per branch, and a maxDepth of zero or less becomes 1.
        /// </summary>
        public async Task<List<DokumentLink>> GetChainDownAsync(int firmaId, int dokId, int maxDepth = 25)
        {
            if (maxDepth <= 0) maxDepth = 1;

            // "Hierarchisch" beim Folgedokument = maxDepth pro Link-Branch
            // (damit Depth nicht doppelt zählt)
            var result = new List<DokumentLink>();
            // A document is marked when it is queued, not when it is processed, so each document's
            // children are queried once and each link appears at most once in the result.
            var visitedDocs = new HashSet<int>();

            // Queue: (aktuelles Dokument, aktueller Branch-Depth)
            var q = new Queue<(int docId, int depth)>();
            q.Enqueue((dokId, 0));
            visitedDocs.Add(dokId);

            while (q.Count > 0)
            {
                var (curDoc, curDepth) = q.Dequeue();
                // Documents queued at maxDepth are dropped here without a query; with maxDepth 1
                // only the start document's direct links are returned.
                if (curDepth >= maxDepth) continue;

                var children = await GetChildrenAsync(firmaId, curDoc);
                if (children.Count == 0) continue;

                // Result order is level by level, and within one document oldest link first, which
                // is the reverse of the order GetChildrenAsync returns.
                foreach (var ch in children.OrderBy(x => x.CreatedAt))
                {
                    result.Add(ch);

                    var nextDoc = ch.FromDokumentId;
                    if (nextDoc > 0 && visitedDocs.Add(nextDoc))
                        q.Enqueue((nextDoc, curDepth + 1));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the Mahnung documents linked to one Rechnung, sorted by Mahnstufe and then
        /// Datum; an invoice without such links returns an empty list after one query.
        /// </summary>
        public async Task<List<Dokument>> GetMahnungHistoryForRechnungAsync(int firmaId, int rechnungId)
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) IDs der Mahnungen holen, die zur Rechnung verlinkt sind (RechnungToMahnung)
            var mahnungIds = new List<int>();
            // The reader is disposed when this block ends, which the second command on the same
            // connection needs, since a connection without MARS allows only one open reader.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT from_dokument_id
FROM dbo.dokument_links
WHERE firma_id=@firma_id
  AND to_dokument_id=@rechnungId
  AND link_type=@type
ORDER BY created_at ASC;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@rechnungId", rechnungId);
                // The link type is a fixed string, so only links stored with exactly this value
                // are found; the Mahnung ID is the from side of each link.
                cmd.Parameters.AddWithValue("@type", "RechnungToMahnung");

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    if (!r.IsDBNull(0))
                        mahnungIds.Add(Convert.ToInt32(r.GetValue(0)));
                }
            }

            if (mahnungIds.Count == 0)
                return list;

            // 2) Dokumente der Mahnungen holen
            // IN (...) dynamisch bauen (Parameter)
            var ph = new List<string>();
            using var cmdDocs = con.CreateCommand();
            cmdDocs.Parameters.AddWithValue("@firma_id", firmaId);

            // Builds one parameter per ID; three IDs give the list "@id0,@id1,@id2" inside IN
            // (...), so no ID value is pasted into the SQL text.
            for (int i = 0; i < mahnungIds.Count; i++)
            {
                var p = "@id" + i;
                ph.Add(p);
                cmdDocs.Parameters.AddWithValue(p, mahnungIds[i]);
            }

            // The filter on DokumentTyp also drops linked documents that are not of type Mahnung,
            // so the result can be shorter than the list of IDs.
            cmdDocs.CommandText = $@"
SELECT
    id,
    firma_id,
    KundeId,
    DokumentTyp,
    Nr,
    Datum,
    Mahnstufe,
    ReferenzDokumentID
FROM {TblDokumente}
WHERE firma_id=@firma_id
  AND DokumentTyp='Mahnung'
  AND id IN ({string.Join(",", ph)});";

            using var r2 = await cmdDocs.ExecuteReaderAsync();
            while (await r2.ReadAsync())
            {
                // Null columns become 0, an empty string or DateTime.MinValue, and Mahnstufe stays
                // null so the sort below can treat it separately.
                var dok = new Dokument
                {
                    ID = r2.IsDBNull(0) ? 0 : Convert.ToInt32(r2.GetValue(0)),
                    FirmaID = r2.IsDBNull(1) ? 0 : Convert.ToInt32(r2.GetValue(1)),
                    KundeId = r2.IsDBNull(2) ? 0 : Convert.ToInt32(r2.GetValue(2)),
                    DokumentTyp = r2.IsDBNull(3) ? "" : Convert.ToString(r2.GetValue(3)) ?? "",
                    Nr = r2.IsDBNull(4) ? 0 : Convert.ToInt32(r2.GetValue(4)),
                    Datum = r2.IsDBNull(5) ? DateTime.MinValue : Convert.ToDateTime(r2.GetValue(5)),
                    Mahnstufe = r2.IsDBNull(6) ? null : Convert.ToInt32(r2.GetValue(6)),
                };

                list.Add(dok);
            }

            // sortiert nach Mahnstufe + Datum
            list.Sort((a, b) =>
            {
                var aStufe = a.Mahnstufe ?? 0;
                var bStufe = b.Mahnstufe ?? 0;
                var cmp = aStufe.CompareTo(bStufe);
                if (cmp != 0) return cmp;
                return a.Datum.CompareTo(b.Datum);
            });

            return list;
        }

        /// <summary>
        /// Returns every link of the firma, newest first, with no paging.
        /// </summary>
        public async Task<List<DokumentLink>> GetAllAsync(int firmaId)
        {
            var list = new List<DokumentLink>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, firma_id, from_dokument_id, to_dokument_id, link_type, created_at, created_by_user_id, meta_json
FROM dbo.dokument_links
WHERE firma_id=@firma_id
ORDER BY created_at DESC;";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(ReadLink(r));
            }

            return list;
        }

        public async Task<List<DokumentLink>> GetLinksForDokumentsAsync(int firmaId, IReadOnlyCollection<int> dokumentIds)
        {
            var result = new List<DokumentLink>();
            // An invalid firma, a null or empty list, or a list with no positive IDs returns an
            // empty result without opening a connection.
            if (firmaId <= 0) return result;
            if (dokumentIds == null || dokumentIds.Count == 0) return result;

            var idSet = new HashSet<int>(dokumentIds.Where(x => x > 0));
            if (idSet.Count == 0) return result;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // KOMPLETT FIREMA ziehen (Scope)
            using var cmd = con.CreateCommand();
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            // This SELECT puts created_by_user_id at index 5 and created_at at index 7, the
            // reverse of ReadLink's order, which is why the rows are mapped inline here.
            cmd.CommandText = @"
SELECT
    id,
    firma_id,
    from_dokument_id,
    to_dokument_id,
    link_type,
    created_by_user_id,
    meta_json,
    created_at
FROM dbo.dokument_links
WHERE firma_id=@firma_id;";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Missing created_at falls back to DateTime.UtcNow here, while ReadLink uses
                // DateTime.MinValue for the same case.
                var l = new DokumentLink
                {
                    Id = r.IsDBNull(0) ? (int?)null : Convert.ToInt32(r.GetValue(0)),
                    FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                    FromDokumentId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                    ToDokumentId = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                    LinkType = r.IsDBNull(4) ? "" : (Convert.ToString(r.GetValue(4)) ?? ""),
                    CreatedByUserId = r.IsDBNull(5) ? (Guid?)null : (Guid)r.GetValue(5),
                    MetaJson = r.IsDBNull(6) ? null : Convert.ToString(r.GetValue(6)),
                    CreatedAt = r.IsDBNull(7) ? DateTime.UtcNow : Convert.ToDateTime(r.GetValue(7)),
                };

                // Datensatz irrelevant, wenn weder from noch to in unserem ID-Set
                // (spart Mapping im UI/Scope, ohne zusätzlichen Server-Query)
                if (l.FromDokumentId <= 0 || l.ToDokumentId <= 0) continue;
                // A link is kept if either end is in the set; with IDs {4}, the link 4→9 is kept
                // and 7→9 is dropped. All links of the firma are still read from the server first.
                if (!idSet.Contains(l.FromDokumentId) && !idSet.Contains(l.ToDokumentId)) continue;

                result.Add(l);
            }

            return result;
        }
        /// <summary>
        /// Expects the columns in the order id, firma_id, from, to, link_type, created_at,
        /// created_by_user_id, meta_json; null values become null, 0, an empty string or
        /// DateTime.MinValue.
        /// </summary>
        private static DokumentLink ReadLink(SqlDataReader r)
        {
            return new DokumentLink
            {
                Id = r.IsDBNull(0) ? null : Convert.ToInt32(r.GetValue(0)),
                FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                FromDokumentId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                ToDokumentId = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                LinkType = r.IsDBNull(4) ? "" : (Convert.ToString(r.GetValue(4)) ?? ""),
                CreatedAt = r.IsDBNull(5) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(5)),
                CreatedByUserId = r.IsDBNull(6) ? (Guid?)null : r.GetGuid(6),
                MetaJson = r.IsDBNull(7) ? null : Convert.ToString(r.GetValue(7)),
            };
        }


    }
}
