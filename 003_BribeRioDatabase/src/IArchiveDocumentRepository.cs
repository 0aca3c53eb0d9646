/*
 * Declares archive document storage where every call except insert and update takes firma_id.
 * Documents are listed by folder path, deleted by Guid, and checked for an existing file name
 * within a folder.
 */
using BribeRio.SharedModels.Archive;

namespace BribeRio.Database;

/// <summary>
/// Dokumente im Archiv.
/// </summary>
public interface IArchiveDocumentRepository
{
    Task<List<ArchiveDocument>> GetByFolderAsync(int firma_id, string folderPath);
    Task<ArchiveDocument> InsertAsync(ArchiveDocument document);
    Task UpdateAsync(ArchiveDocument document);
    Task DeleteAsync(int firma_id, Guid documentId);
    Task<bool> ExistsAsync(int firma_id, string fileName, string folderPath);
    Task<List<ArchiveDocument>> SearchAsync(int firma_id, string searchText);
}
