/*
 * Reads and writes per-document HTML text snapshots in the Supabase DokumentTextSnapshot table,
 * keyed by document and Bereich. Each method that queries calls EnsureSessionValidAsync and scopes
 * the query to the firm in DatabaseSupabase.FirmenModel, using 0 when none is set. UpsertAsync
 * combines GetAsync with an update, an insert or DeleteAsync, so blank content removes a snapshot
 * rather than storing it.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    public class DokumentTextSnapshotsRepository : IDokumentTextSnapshotRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public DokumentTextSnapshotsRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase ?? throw new ArgumentNullException(nameof(databaseSupabase));
        }

        public async Task<IReadOnlyList<DokumentTextSnapshot>> GetForDokumentAsync(int dokumentId)
        {
            // A non-positive id returns an empty list without contacting the database.
            if (dokumentId <= 0) return new List<DokumentTextSnapshot>();
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;

            var response = await databaseSupabase.Client
                .From<DokumentTextSnapshot>()
                .Where(x => x.FirmaID == firmaId)
                .Where(x => x.DokumentId == dokumentId)
                .Get();

            return response.Models?.ToList() ?? new List<DokumentTextSnapshot>();
        }
        public async Task<IReadOnlyList<DokumentTextSnapshot>> GetAlleAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;

            var alle = new List<DokumentTextSnapshot>();
            // This holds the ID of the last row read, and the next page starts after it.
            int abLetzter = 0;

            while (true)
            {
                // Keyset paging: each request takes up to 500 rows with ID above abLetzter, in
                // ascending order, so Range always starts at 0.
                var response = await databaseSupabase.Client
                    .From<DokumentTextSnapshot>()
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.ID > abLetzter)
                    .Order(x => x.ID, Ordering.Ascending)
                    .Range(0, 499)
                    .Get();

                var batch = response.Models ?? new List<DokumentTextSnapshot>();
                alle.AddRange(batch);

                // A short page is the last one. For example, 1200 rows arrive as 500, 500 and 200.
                // With exactly 1000 rows, a third request returns nothing and ends the loop.
                if (batch.Count < 500) break;

                // Because of the ascending order, the last row has the highest ID of the page.
                abLetzter = batch[batch.Count - 1].ID;
            }

            return alle;
        }

        public async Task<DokumentTextSnapshot?> GetAsync(int dokumentId, string bereich)
        {
            // Invalid input returns null without a query.
            if (dokumentId <= 0 || string.IsNullOrWhiteSpace(bereich)) return null;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;

            var response = await databaseSupabase.Client
                .From<DokumentTextSnapshot>()
                .Where(x => x.FirmaID == firmaId)
                .Where(x => x.DokumentId == dokumentId)
                .Where(x => x.Bereich == bereich)
                .Limit(1)
                .Get();

            // If several rows share the key, the first one the server returns is used.
            return response.Models?.FirstOrDefault();
        }

        public async Task UpsertAsync(int dokumentId, string bereich, string contentHtml)
        {
            // A non-positive id is ignored silently, while a blank bereich throws.
            if (dokumentId <= 0) return;
            if (string.IsNullOrWhiteSpace(bereich)) throw new ArgumentException("Bereich ist erforderlich.", nameof(bereich));
            // Blank content goes to DeleteAsync, so upserting empty text clears the snapshot.
            if (string.IsNullOrWhiteSpace(contentHtml))
            {
                await DeleteAsync(dokumentId, bereich);
                return;
            }

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;
            // Guid.Empty is used when there is no current BenutzerFirma.
            var userId = databaseSupabase.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

            var existing = await GetAsync(dokumentId, bereich);
            if (existing != null)
            {
                existing.ContentHtml = contentHtml;
                existing.UpdatedUtc = DateTime.UtcNow;
                // An existing user id is kept, and it is filled in only when empty.
                if (existing.User_Id == Guid.Empty) existing.User_Id = userId;
                // The update is keyed by the row's ID alone.
                await databaseSupabase.Client.From<DokumentTextSnapshot>().Where(x => x.ID == existing.ID).Update(existing);
                return;
            }

            var neu = new DokumentTextSnapshot
            {
                FirmaID = firmaId,
                User_Id = userId,
                DokumentId = dokumentId,
                Bereich = bereich,
                ContentHtml = contentHtml,
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow
            };

            await databaseSupabase.Client.From<DokumentTextSnapshot>().Insert(neu);
        }

        public async Task DeleteAsync(int dokumentId, string bereich)
        {
            // Invalid input makes the call a no-op.
            if (dokumentId <= 0 || string.IsNullOrWhiteSpace(bereich)) return;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;

            // This deletes every row that matches the firm, the document and the Bereich.
            await databaseSupabase.Client
                .From<DokumentTextSnapshot>()
                .Where(x => x.FirmaID == firmaId)
                .Where(x => x.DokumentId == dokumentId)
                .Where(x => x.Bereich == bereich)
                .Delete();
        }

        /// <summary>
        /// Removes the snapshots of every Bereich of one document in one request.
        /// </summary>
        public async Task DeleteAllForDokumentAsync(int dokumentId)
        {
            if (dokumentId <= 0) return;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel?.Id ?? 0;

            await databaseSupabase.Client
                .From<DokumentTextSnapshot>()
                .Where(x => x.FirmaID == firmaId)
                .Where(x => x.DokumentId == dokumentId)
                .Delete();
        }
    }
}
