/*
 * Stores and reads directed links between documents in dbo.dokument_links, and derives document
 * chains and dunning histories from them. Every query is filtered by the firma_id the caller
 * passes in. Most methods open their own connection from the injected factory.
 * AddLinkInTransactionAsync instead runs on the caller's open connection and transaction. Both add
 * methods first check whether the same link exists and return quietly if it does. The chain
 * walkers reuse GetParentsAsync and GetChildrenAsync once per visited document, so each step is a
 * separate round trip.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Repository für dbo.dokument_links (Server-seitige Implementierung).
    ///
    /// Ziele:
    /// - Multi-Mandant strikt über firma_id
    /// - Optional: CreatedByUserId wird serverseitig aus dem Local-Execution-Context genommen (Guid)
    ///
    /// Tabelle:
    /// id, firma_id, from_dokument_id, to_dokument_id, link_type, created_at, created_by_user_id, meta_json
    /// </summary>
    public sealed class SqlDokumentLinksRepository : IDokumentLinksRepository, IVersandBelegKetten
    {
        /// <summary>
        /// Delegates are stored, not invoked here, so firm and user values are read at call time
        /// through GetCtx rather than fixed when the repository is built.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        public SqlDokumentLinksRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            // Each of the three delegates is required; a null one fails construction with
            // ArgumentNullException.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Calls both providers and rejects a missing or Guid.Empty user id with
        /// InvalidOperationException, so callers that reach it never get an empty Guid back.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var ctx = _userIdProvider();

            if (!ctx.HasValue || ctx.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return (firmaId, ctx.Value);
        }

        private const string TblLinks = "dbo.dokument_links";
        /// <summary>
        /// Interpolated into the document query in GetMahnungHistoryForRechnungAsync; the other
        /// statements name their tables literally.
        /// </summary>
        private const string TblDokumente = "dbo.Dokumente";

        public async Task AddLinkAsync(int firmaId, int fromDokId, int toDokId, string linkType, Guid? userId = null, string? metaJson = null)
        {
            // Ids must be positive. A whitespace-only linkType also raises ArgumentNullException,
            // not ArgumentException.
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));
            if (string.IsNullOrWhiteSpace(linkType)) throw new ArgumentNullException(nameof(linkType));

            // A caller-supplied user id wins; otherwise the user comes from the context, and a
            // missing one throws before any connection is opened.
            if (!userId.HasValue) userId = GetCtx().userId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Duplikat-Check (verhindert UNIQUE CONSTRAINT Exception)
            using (var check = con.CreateCommand())
            {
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

                // SELECT TOP 1 1 yields 1 when a matching row exists and no row otherwise, for
                // which ExecuteScalarAsync returns null; so non-null means the link is already
                // stored.
                var exists = await check.ExecuteScalarAsync();
                // An existing link with the same firm, endpoints and type ends the call without an
                // error and without changing its user or meta data.
                if (exists != null) return;
            }

            using var cmd = con.CreateCommand();
            // created_at is set by the server clock in UTC, not by the caller.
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
        /// The caller owns the open connection and the transaction, including commit, rollback and
        /// disposal; this method disposes only its own commands.
        /// </summary>
        public async Task AddLinkInTransactionAsync(
            int firmaId,
            int fromDokId,
            int toDokId,
            string linkType,
            Guid? userId,
            SqlConnection con,
            SqlTransaction tx)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));
            if (string.IsNullOrWhiteSpace(linkType)) throw new ArgumentNullException(nameof(linkType));
            if (con == null) throw new ArgumentNullException(nameof(con));
            if (tx == null) throw new ArgumentNullException(nameof(tx));

            // Duplikat-Check
            using (var check = con.CreateCommand())
            {
                // SqlClient requires every command on a connection with a pending transaction to
                // carry that transaction, otherwise execution throws; both commands here set it.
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
                if (exists != null) return;
            }

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // Unlike AddLinkAsync, meta_json is always written as NULL, and the user is not taken
            // from the context.
            cmd.CommandText = @"
INSERT INTO dbo.dokument_links
(firma_id, from_dokument_id, to_dokument_id, link_type, created_at, created_by_user_id, meta_json)
VALUES
(@firma_id, @from_id, @to_id, @type, SYSUTCDATETIME(), @user_id, NULL);";

            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@from_id", fromDokId);
            cmd.Parameters.AddWithValue("@to_id", toDokId);
            cmd.Parameters.AddWithValue("@type", linkType);
            // A null userId is stored as a database NULL here, since no context lookup replaces
            // it.
            cmd.Parameters.AddWithValue("@user_id", (object?)userId ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the number of deleted rows; 0 means no matching link existed.
        /// </summary>
        public async Task<int> RemoveLinkAsync(int firmaId, int fromDokId, int toDokId, string? linkType = null)
        {
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            var sql =
                "DELETE FROM dbo.dokument_links WHERE firma_id=@firma_id AND from_dokument_id=@from_id AND to_dokument_id=@to_id";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@from_id", fromDokId);
            cmd.Parameters.AddWithValue("@to_id", toDokId);

            // Without a link type every link between the two documents is removed, whatever its
            // type. For example, types A and B from 5 to 7 with linkType null delete 2 rows and
            // return 2.
            if (!string.IsNullOrWhiteSpace(linkType))
            {
                sql += " AND link_type=@type";
                cmd.Parameters.AddWithValue("@type", linkType);
            }

            sql += ";";
            cmd.CommandText = sql;

            return await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<DokumentLink>> GetParentsAsync(int firmaId, int dokId)
        {
            var list = new List<DokumentLink>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The column order must match the fixed indexes ReadLink reads from.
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
        /// Mirror of GetParentsAsync: selects links whose to_dokument_id is dokId, so the linked
        /// document is each row's FromDokumentId. Newest first.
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
        /// Vorwärts in der Kette (Eltern): dokId -> Eltern -> Eltern -> ...
        /// </summary>
        public async Task<List<DokumentLink>> GetChainUpAsync(int firmaId, int dokId, int maxDepth = 25)
        {
            // A non-positive depth is raised to 1, so at least one step is attempted.
            if (maxDepth <= 0) maxDepth = 1;

            var result = new List<DokumentLink>();
            // Document ids already expanded; revisiting one stops the walk, which ends cycles. For
            // links 1->2 and 2->1 started at 1, both links are returned and the walk stops when 1
            // comes round again.
            var visited = new HashSet<int>();

            var current = dokId;
            var depth = 0;

            while (depth < maxDepth)
            {
                // A zero target also stops here, which happens when a link's to_dokument_id was
                // NULL and ReadLink mapped it to 0.
                if (current <= 0 || !visited.Add(current))
                    break;

                var parents = await GetParentsAsync(firmaId, current);
                if (parents.Count == 0)
                    break;

                // Bei mehreren Eltern wird dem neuesten gefolgt.
                var best = parents.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                if (best == null)
                    break;

                result.Add(best);

                current = best.ToDokumentId;
                depth++;
            }

            return result;
        }

        /// <summary>
        /// Rückwärts in der Kette (Kinder): dokId -> Kinder -> Kinder -> ...
        ///
        /// Hinweis: Verzweigungen sind möglich. Alle Kinder werden ebenenweise (Breitensuche) verfolgt,
        /// je Ebene nach Erstellzeitpunkt aufsteigend sortiert.
        /// </summary>
        public async Task<List<DokumentLink>> GetChainDownAsync(int firmaId, int dokId, int maxDepth = 25)
        {
            // As in GetChainUpAsync, a non-positive depth becomes 1, which returns only the direct
            // children of dokId.
            if (maxDepth <= 0) maxDepth = 1;

            var result = new List<DokumentLink>();
            var visitedDocs = new HashSet<int>();

            // Breadth-first queue of documents with their distance from the start; documents are
            // marked visited when enqueued, so each is expanded at most once.
            var q = new Queue<(int docId, int depth)>();
            q.Enqueue((dokId, 0));
            visitedDocs.Add(dokId);

            while (q.Count > 0)
            {
                var (currentDocId, depth) = q.Dequeue();
                // Documents at the depth limit are dequeued but not expanded. With maxDepth 2,
                // children and grandchildren are returned, but nothing below them.
                if (depth >= maxDepth) continue;

                var children = await GetChildrenAsync(firmaId, currentDocId);
                if (children.Count == 0) continue;

                // Sorting is oldest first per expanded document, not across a whole level, so the
                // result is grouped by the order documents were dequeued.
                foreach (var child in children.OrderBy(x => x.CreatedAt))
                {
                    // Edge auffüllen (lineare Zeitleiste)
                    result.Add(child);

                    // Links into already visited documents are still added to the result, but
                    // their source document is not queued again.
                    var childDocId = child.FromDokumentId;
                    if (childDocId > 0 && visitedDocs.Add(childDocId))
                        q.Enqueue((childDocId, depth + 1));
                }
            }

            return result;
        }

        /// <summary>
        /// SaaS-pflichtfest: Multi-Mandant via firma_id
        /// </summary>
        public async Task<List<Dokument>> GetMahnungHistoryForRechnungAsync(int firmaId, int rechnungId)
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) Alle Mahnungen finden, die zu dieser Rechnung verlinkt sind
            var mahnungIds = new List<int>();

            using (var cmd = con.CreateCommand())
            {
                // Reminders are the from side of RechnungToMahnung links pointing at the invoice;
                // an invoice with no such links returns an empty list without a second query.
                cmd.CommandText = @"
SELECT from_dokument_id
FROM dbo.dokument_links
WHERE firma_id=@firma_id
  AND to_dokument_id=@rechnungId
  AND link_type=@type
ORDER BY created_at ASC;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@rechnungId", rechnungId);
                cmd.Parameters.AddWithValue("@type", "RechnungToMahnung");

                // This reader is disposed at the end of the block, before the second command runs
                // on the same connection; a connection without MARS allows only one open reader.
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    if (!r.IsDBNull(0))
                        mahnungIds.Add(Convert.ToInt32(r.GetValue(0)));
                }
            }

            if (mahnungIds.Count == 0)
                return list;

            // 2) Dokumente laden (die Mahnungen selbst können Dokumente sein)
            var ids = new List<string>();

            // Immer firma_id param binden + dynamische IN Params (parametrisiert)
            using var cmdDocs = con.CreateCommand();
            cmdDocs.Parameters.AddWithValue("@firma_id", firmaId);

            // Builds one parameter per id, for example three ids give IN (@id0,@id1,@id2), so ids
            // are bound as values and never concatenated into the SQL.
            for (int i = 0; i < mahnungIds.Count; i++)
            {
                var p = $"@id{i}";
                ids.Add(p);
                cmdDocs.Parameters.AddWithValue(p, mahnungIds[i]);
            }

            // Hinweis: Felder/Mappings: DokumentTyp, Nr, Datum, Mahnstufe, ReferenzDokumentID.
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
  AND id IN ({string.Join(",", ids)});";

            using (var r = await cmdDocs.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    // NULL columns fall back to 0, an empty string or DateTime.MinValue instead of
                    // failing the conversion.
                    var d = new Dokument
                    {
                        ID = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                        FirmaID = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),

                        KundeId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),

                        DokumentTyp = r.IsDBNull(3) ? "" : (Convert.ToString(r.GetValue(3)) ?? ""),
                        Nr = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                        Datum = r.IsDBNull(5) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(5)),
                    };

                    // ReferenzDokumentID wird zwar abgefragt, aber nicht übernommen.
                    d.Mahnstufe = r.IsDBNull(6) ? (int?)null : Convert.ToInt32(r.GetValue(6));

                    list.Add(d);
                }
            }

            // Final order is by Mahnstufe ascending, with a missing stage counted as 0, then by
            // Datum; the created_at order of the link query does not survive. Stages null, 2 and 1
            // come out as null, 1, 2.
            list.Sort((a, b) =>
            {
                var ma = a.Mahnstufe ?? 0;
                var mb = b.Mahnstufe ?? 0;
                var cmp = ma.CompareTo(mb);
                if (cmp != 0) return cmp;
                return a.Datum.CompareTo(b.Datum);
            });

            return list;
        }

        /// <summary>
        /// Every link of the firm, newest first; firmaId is not validated, so an unknown firm
        /// simply yields an empty list.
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
                list.Add(ReadLink(r));

            return list;
        }

        public async Task<List<DokumentLink>> GetLinksForDokumentsAsync(int firmaId, IReadOnlyCollection<int> dokumentIds)
        {
            var result = new List<DokumentLink>();
            // An invalid firm, a null or empty collection, or a collection with no positive ids
            // all return an empty list without a database call.
            if (firmaId <= 0) return result;
            if (dokumentIds == null || dokumentIds.Count == 0) return result;

            // Alle IDs merken (deduplizieren)
            var idSet = new HashSet<int>(dokumentIds.Where(x => x > 0));
            if (idSet.Count == 0) return result;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Query: Alle Links der Firma laden; Filter clientseitig
            using var cmd = con.CreateCommand();
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            // The column order differs from the other link queries, with created_at last, which is
            // why the row is mapped inline instead of through ReadLink.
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
                // A NULL created_at becomes the current UTC time here, whereas ReadLink uses
                // DateTime.MinValue.
                var link = new DokumentLink
                {
                    Id = r.IsDBNull(0) ? (int?)null : Convert.ToInt32(r.GetValue(0)),
                    FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                    FromDokumentId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                    ToDokumentId = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                    LinkType = r.IsDBNull(4) ? "" : (Convert.ToString(r.GetValue(4)) ?? ""),
                    CreatedByUserId = r.IsDBNull(5) ? (Guid?)null : r.GetGuid(5),
                    MetaJson = r.IsDBNull(6) ? null : Convert.ToString(r.GetValue(6)),
                    CreatedAt = r.IsDBNull(7) ? DateTime.UtcNow : Convert.ToDateTime(r.GetValue(7))
                };

                // Links with a missing endpoint, mapped to 0 above, are never returned.
                if (link.FromDokumentId <= 0 || link.ToDokumentId <= 0)
                    continue;

                // relevant, wenn einer der beiden Enden in unseren DokIds ist
                if (idSet.Contains(link.FromDokumentId) || idSet.Contains(link.ToDokumentId))
                    result.Add(link);
            }

            return result;
        }

        /// <summary>
        /// Expects the columns id, firma_id, from, to, link_type, created_at, created_by_user_id,
        /// meta_json in that order. GetGuid needs column 6 to hold a uniqueidentifier value, and
        /// NULLs map to null, 0, an empty string or DateTime.MinValue.
        /// </summary>
        private static DokumentLink ReadLink(SqlDataReader r)
        {
            return new DokumentLink
            {
                Id = r.IsDBNull(0) ? (int?)null : Convert.ToInt32(r.GetValue(0)),
                FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                FromDokumentId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                ToDokumentId = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                LinkType = r.IsDBNull(4) ? "" : (Convert.ToString(r.GetValue(4)) ?? ""),
                CreatedAt = r.IsDBNull(5) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(5)),
                CreatedByUserId = r.IsDBNull(6) ? (Guid?)null : r.GetGuid(6),
                MetaJson = r.IsDBNull(7) ? null : Convert.ToString(r.GetValue(7))
            };
        }
    }
}
