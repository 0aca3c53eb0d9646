/*
 * Reads and writes archive document rows through the Supabase Postgrest client held by the shared
 * DatabaseSupabase. Every method first awaits EnsureSessionValidAsync and then builds one query on
 * Client. Reads, updates, deletes, the existence check and search all filter on firma_id, which
 * keeps one company's documents apart from another's. Inserts rely on the FirmaId already set on
 * the document.
 */
using BribeRio.SharedModels.Archive;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;

namespace BribeRio.Database
{
    public class ArchiveDocumentRepositorySupabase : IArchiveDocumentRepository
    {
        private readonly DatabaseSupabase _db;

        public ArchiveDocumentRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<List<ArchiveDocument>> GetByFolderAsync(int firma_id, string folderPath)
        {
            await _db.EnsureSessionValidAsync();
            var result = await _db.Client
                .From<ArchiveDocument>()
                .Where(x => x.FirmaId == firma_id && x.FolderPath == folderPath)
                .Get();

            return result.Models;
        }

        public async Task<ArchiveDocument> InsertAsync(ArchiveDocument document)
        {
            await _db.EnsureSessionValidAsync();
            var result = await _db.Client
                .From<ArchiveDocument>()
                .Insert(document);

            // Prefers the row the server sends back after the insert; when the response carries no
            // models, the caller's own object is returned.
            return result.Models?.FirstOrDefault() ?? document;
        }

        public async Task UpdateAsync(ArchiveDocument document)
        {
            await _db.EnsureSessionValidAsync();
            // Matching on both Id and FirmaId means a document whose FirmaId differs from the
            // stored row changes nothing.
            await _db.Client
                .From<ArchiveDocument>()
                .Where(x => x.Id == document.Id && x.FirmaId == document.FirmaId)
                .Update(document);
        }

        public async Task DeleteAsync(int firma_id, Guid documentId)
        {
            await _db.EnsureSessionValidAsync();
            await _db.Client
                .From<ArchiveDocument>()
                .Where(x => x.FirmaId == firma_id && x.Id == documentId)
                .Delete();
        }

        /// <summary>
        /// The equality filters make this an exact match on name, folder and company. Limit(1)
        /// fetches at most one row, so Any is true as soon as one match exists.
        /// </summary>
        public async Task<bool> ExistsAsync(int firma_id, string fileName, string folderPath)
        {
            await _db.EnsureSessionValidAsync();
            var resp = await _db.Client
                .From<ArchiveDocument>()
                .Filter("firma_id", Constants.Operator.Equals, firma_id)
                .Filter("file_name", Constants.Operator.Equals, fileName)
                .Filter("folder_path", Constants.Operator.Equals, folderPath)
                .Limit(1)
                .Get();

            return resp.Models.Any();
        }

        public async Task<List<ArchiveDocument>> SearchAsync(int firma_id, string searchText)
        {
            await _db.EnsureSessionValidAsync();

            // Wichtig: Anführungszeichen und Wildcards escapen
            var safeText = (searchText ?? "")
                .Replace("\\", "")
                .Replace("\"", "")
                .Replace("%", "\\%")
                .Replace("_", "\\_");

            // Backslashes and double quotes are dropped, and % and _ are escaped, so each column
            // gets a pattern with the text between two * wildcards that ILike matches anywhere,
            // ignoring case. For example, 50%_A becomes *50\%\_A*. A null searchText is treated as
            // empty. The three filters are joined by Or and combined with the firma_id filter,
            // with the newest uploads first.
            var filters = new List<IPostgrestQueryFilter>
            {
                // OR-Filter für Dateiname, Kategorie, Uploader
                new QueryFilter("file_name", Constants.Operator.ILike, $"*{safeText}*"),
                new QueryFilter("category", Constants.Operator.ILike, $"*{safeText}*"),
                new QueryFilter("uploaded_by", Constants.Operator.ILike, $"*{safeText}*")
            };

            var resp = await _db.Client
                .From<ArchiveDocument>()
                .Filter("firma_id", Constants.Operator.Equals, firma_id)
                .Or(filters)
                .Order("uploaded_at", Constants.Ordering.Descending)
                .Get();

            return resp.Models;
        }
    }
}
