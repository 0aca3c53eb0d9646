/*
 * Loads and changes archive folder rows through the shared DatabaseSupabase client, checking the
 * session before every query. Folders are scoped by firma_id and linked by path: a folder's
 * ParentPath names its parent's Path, and a root folder has no parent_path. GetRootFoldersAsync
 * and GetSubfoldersAsync each return one tree level. GetAllAsync returns every folder of the
 * company, sorted by name.
 */
using BribeRio.SharedModels.Archive;
using Supabase.Postgrest;

namespace BribeRio.Database
{
    public class ArchiveFolderRepositorySupabase : IArchiveFolderRepository
    {
        private readonly DatabaseSupabase _db;

        public ArchiveFolderRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<List<ArchiveFolder>> GetAllAsync(int firma_id)
        {
            await _db.EnsureSessionValidAsync();
            var result = await _db.Client
                .From<ArchiveFolder>()
                .Filter("firma_id", Constants.Operator.Equals, firma_id)
                .Order("name", Constants.Ordering.Ascending)
                .Get();

            return result.Models;
        }

        public async Task<List<ArchiveFolder>> GetRootFoldersAsync(int firma_id)
        {
            await _db.EnsureSessionValidAsync();
            // parent_path is tested with the Is operator against null, because an SQL equality
            // comparison with NULL never matches. Pinned roots come first, then the rest in
            // ascending name order.
            var result = await _db.Client
                .From<ArchiveFolder>()
                .Filter("firma_id", Constants.Operator.Equals, firma_id)
                .Filter<string>("parent_path", Constants.Operator.Is, null)
                .Order("is_pinned", Constants.Ordering.Descending)
                .Order("name", Constants.Ordering.Ascending)
                .Get();

            return result.Models;
        }

        public async Task<List<ArchiveFolder>> GetSubfoldersAsync(int firma_id, string parentPath)
        {
            await _db.EnsureSessionValidAsync();
            var result = await _db.Client
                .From<ArchiveFolder>()
                .Where(x => x.FirmaId == firma_id && x.ParentPath == parentPath)
                .Order("name", Constants.Ordering.Ascending)
                .Get();

            return result.Models;
        }

        public async Task CreateAsync(ArchiveFolder folder)
        {
            await _db.EnsureSessionValidAsync();
            await _db.Client
                .From<ArchiveFolder>()
                .Insert(folder);
        }

        public async Task UpdateAsync(ArchiveFolder folder)
        {
            await _db.EnsureSessionValidAsync();
            // Both Id and FirmaId must match, so the folder's FirmaId has to equal the stored one
            // for any row to change.
            await _db.Client
                .From<ArchiveFolder>()
                .Where(x => x.Id == folder.Id && x.FirmaId == folder.FirmaId)
                .Update(folder);
        }

        public async Task DeleteAsync(int firma_id, string path)
        {
            await _db.EnsureSessionValidAsync();
            // Removes only rows whose Path equals path exactly; folders that point to it through
            // ParentPath are not matched by this filter.
            await _db.Client
                .From<ArchiveFolder>()
                .Where(x => x.FirmaId == firma_id && x.Path == path)
                .Delete();
        }
    }
}
