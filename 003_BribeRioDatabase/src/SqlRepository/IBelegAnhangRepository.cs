/*
 * Declares async storing, per-document listing and deleting by id of document attachments.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public interface IBelegAnhangRepository
{
    Task<BelegAnhang> InsertAsync(BelegAnhang anhang);
    Task<IReadOnlyList<BelegAnhang>> ListByDokumentAsync(int dokumentId);
    Task DeleteAsync(int id);
}
