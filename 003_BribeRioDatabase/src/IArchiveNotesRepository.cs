/*
 * Declares archive note storage keyed by Guid and firma_id. Adding and the single lookup return a
 * nullable note, while update and delete return a bool.
 */
using BribeRio.SharedModels.Archive;

namespace BribeRio.Database;

/// <summary>
/// Notizen im Archiv.
/// </summary>
public interface IArchiveNotesRepository
{
    Task<ArchiveNote?> AddAsync(ArchiveNote note);
    Task<bool> UpdateAsync(ArchiveNote note);
    Task<bool> DeleteAsync(Guid noteId, int firma_id);
    Task<ArchiveNote?> GetByIdAsync(Guid noteId, int firma_id);
    Task<List<ArchiveNote>> GetByDocumentAsync(Guid documentId, int firma_id);
}
