/*
 * Declares archive folder storage per firma_id, where folders are addressed by path strings.
 * Subfolders are found by parentPath, and deletion takes a path instead of an id.
 */
using BribeRio.SharedModels.Archive;

namespace BribeRio.Database;

/// <summary>
/// Ordner des Archivs.
/// </summary>
public interface IArchiveFolderRepository
{
    Task<List<ArchiveFolder>> GetAllAsync(int firma_id);
    Task<List<ArchiveFolder>> GetRootFoldersAsync(int firma_id);
    Task<List<ArchiveFolder>> GetSubfoldersAsync(int firma_id, string parentPath);
    Task CreateAsync(ArchiveFolder folder);
    Task UpdateAsync(ArchiveFolder folder);
    Task DeleteAsync(int firma_id, string path);
}
