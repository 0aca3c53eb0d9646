using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;

namespace BribeRio.Database
{
    public class DokumentLinksRepository : IDokumentLinksRepository
    {
        private readonly DatabaseSupabase databaseSupabase;
        /// <summary>
        /// A null argument throws here at construction rather than on the first query.
        /// </summary>
        public DokumentLinksRepository(DatabaseSupabase databaseSupabase) => this.databaseSupabase = databaseSupabase ?? throw new ArgumentNullException(nameof(databaseSupabase));
        public async Task AddLinkAsync(int firmaId, int fromDokId, int toDokId, string linkType, Guid? userId = null, string? metaJson = null)
        {
            // The session check runs before the argument checks, so it happens even for input that
            // is then rejected.
            await databaseSupabase.EnsureSessionValidAsync();
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));
            if (string.IsNullOrWhiteSpace(linkType)) throw new ArgumentNullException(nameof(linkType));
            // A link is a duplicate only when the firm, both ends and linkType all match. The same
            // pair of documents with another linkType is a separate link.
            var exists = await databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Where(x => x.FromDokumentId == fromDokId).Where(x => x.ToDokumentId == toDokId).Where(x => x.LinkType == linkType).Limit(1).Get();
            // When a match exists the call does nothing, so repeated calls store one row, and the
            // userId and metaJson of later calls are dropped.
            if (exists.Models is { Count: > 0 }) return;
            // CreatedAt is set in UTC here, and the list and chain methods order by it.
            var neu = new DokumentLink { FirmaId = firmaId, FromDokumentId = fromDokId, ToDokumentId = toDokId, LinkType = linkType, CreatedAt = DateTime.UtcNow, CreatedByUserId = userId, MetaJson = metaJson };
            await databaseSupabase.Client.From<DokumentLink>().Insert(neu);
        }

        public async Task<int> RemoveLinkAsync(int firmaId, int fromDokId, int toDokId, string? linkType = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            if (fromDokId <= 0) throw new ArgumentOutOfRangeException(nameof(fromDokId));
            if (toDokId <= 0) throw new ArgumentOutOfRangeException(nameof(toDokId));
            var query = databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Where(x => x.FromDokumentId == fromDokId).Where(x => x.ToDokumentId == toDokId);
            // A null or blank linkType leaves this filter off, so links of every type between the
            // two documents are removed.
            if (!string.IsNullOrWhiteSpace(linkType)) query = query.Where(x => x.LinkType == linkType);
            // Rows are read only to count them. The delete below repeats the same filter, and the
            // method returns this earlier count.
            var response = await query.Get();
            var rows = response.Models?.ToList() ?? new List<DokumentLink>();
            // When nothing matches, no delete request is sent and 0 is returned.
            if (rows.Count == 0) return 0;
            var deleteQuery = databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Where(x => x.FromDokumentId == fromDokId).Where(x => x.ToDokumentId == toDokId);
            if (!string.IsNullOrWhiteSpace(linkType)) deleteQuery = deleteQuery.Where(x => x.LinkType == linkType);
            await deleteQuery.Delete();
            return rows.Count;
        }

        public async Task<List<DokumentLink>> GetParentsAsync(int firmaId, int dokId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Where(x => x.FromDokumentId == dokId).Order("created_at", Ordering.Descending).Get();
            return response.Models?.ToList() ?? new List<DokumentLink>();
        }

        public async Task<List<DokumentLink>> GetChildrenAsync(int firmaId, int dokId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Children are the links arriving at dokId. The child document is each link's
            // FromDokumentId.
            var response = await databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Where(x => x.ToDokumentId == dokId).Order("created_at", Ordering.Descending).Get();
            return response.Models?.ToList() ?? new List<DokumentLink>();
        }

        public async Task<List<DokumentLink>> GetChainUpAsync(int firmaId, int dokId, int maxDepth = 25)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // A non-positive depth is raised to 1, so at least one step is tried.
            if (maxDepth <= 0) maxDepth = 1;
            var result = new List<DokumentLink>();
            var visited = new HashSet<int>();
            int currentDocId = dokId;
            for (int depth = 0; depth < maxDepth; depth++)
            {
                // The visited set ends the walk when a document repeats. For example, links 4→9
                // and 9→4 stop after two steps instead of looping until maxDepth.
                if (currentDocId <= 0 || !visited.Add(currentDocId)) break;
                var parents = await GetParentsAsync(firmaId, currentDocId);
                if (parents.Count == 0) break;
                // Only the newest parent link is followed. With a link 10→5 and a later link 10→7,
                // the chain continues at 7 and 5 is not visited.
                var latest = parents.OrderByDescending(x => x.CreatedAt).FirstOrDefault();
                if (latest == null) break;
                result.Add(latest);
                currentDocId = latest.ToDokumentId;
            }
            return result;
        }

        public async Task<List<DokumentLink>> GetChainDownAsync(int firmaId, int dokId, int maxDepth = 25)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            if (maxDepth <= 0) maxDepth = 1;
            var result = new List<DokumentLink>();
            var visitedDocs = new HashSet<int>();
            // This is a breadth-first walk over all children, and each queue entry carries its
            // distance from dokId.
            var q = new Queue<(int DocId, int Depth)>();
            q.Enqueue((dokId, 0));
            visitedDocs.Add(dokId);
            while (q.Count > 0)
            {
                var (currentDocId, depth) = q.Dequeue();
                // Entries at maxDepth are dequeued but not expanded. With maxDepth 1, only dokId's
                // direct child links are returned.
                if (depth >= maxDepth) continue;
                var children = await GetChildrenAsync(firmaId, currentDocId);
                if (children.Count == 0) continue;
                foreach (var link in children.OrderBy(x => x.CreatedAt))
                {
                    // Every child link is recorded, even when its child was already visited. Only
                    // enqueueing is deduplicated, so each document is expanded at most once.
                    result.Add(link);
                    int nextDocId = link.FromDokumentId;
                    if (nextDocId > 0 && visitedDocs.Add(nextDocId)) q.Enqueue((nextDocId, depth + 1));
                }
            }
            return result;
        }

        public async Task<List<DokumentLink>> GetAllAsync(int firmaId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Order("created_at", Ordering.Descending).Get();
            return response.Models?.ToList() ?? new List<DokumentLink>();
        }

        public async Task<List<DokumentLink>> GetLinksForDokumentsAsync(int firmaId, IReadOnlyCollection<int> dokumentIds)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            if (firmaId <= 0) throw new ArgumentOutOfRangeException(nameof(firmaId));
            // A null or empty id collection returns an empty list without a query.
            if (dokumentIds == null || dokumentIds.Count == 0) return new List<DokumentLink>();
            var ids = dokumentIds.Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) return new List<DokumentLink>();
            // All of the firm's links are loaded and then filtered in memory. A link matches when
            // either of its ends is in the id set.
            var response = await databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Order("created_at", Ordering.Descending).Get();
            var all = response.Models?.ToList() ?? new List<DokumentLink>();
            if (all.Count == 0) return new List<DokumentLink>();
            var set = new HashSet<int>(ids);
            return all.Where(l => l != null && (set.Contains(l.FromDokumentId) || set.Contains(l.ToDokumentId))).ToList();
        }
        public async Task<List<Dokument>> GetMahnungHistoryForRechnungAsync(int firmaId, int rechnungId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var linksResponse = await databaseSupabase.Client.From<DokumentLink>().Where(x => x.FirmaId == firmaId).Where(x => x.ToDokumentId == rechnungId).Where(x => x.LinkType == "RechnungToMahnung").Get();
            var links = linksResponse.Models?.ToList() ?? new List<DokumentLink>();
            if (links.Count == 0) return new List<Dokument>();
            // The reminder ids are each link's FromDokumentId, deduplicated so that each document
            // is fetched once.
            var mahnungIds = links.Select(x => x.FromDokumentId).Where(x => x > 0).Distinct().ToList();
            var docs = new List<Dokument>();
            foreach (var id in mahnungIds)
            {
                // This sends one query per reminder id.
                var docResponse = await databaseSupabase.Client.From<Dokument>().Where(x => x.FirmaID == firmaId).Where(x => x.ID == id).Limit(1).Get();
                var doc = docResponse.Models?.FirstOrDefault();
                // Linked documents whose DokumentTyp is not Mahnung, ignoring case, are left out.
                if (doc != null && string.Equals(doc.DokumentTyp, "Mahnung", StringComparison.OrdinalIgnoreCase)) docs.Add(doc);
            }
            // Documents are sorted by Mahnstufe, with null treated as 0, and then by Datum. For
            // example, stufe null, 2 and 1 come out as null, 1, 2.
            return docs.OrderBy(x => x.Mahnstufe ?? 0).ThenBy(x => x.Datum).ToList();
        }
    }
}
