/*
 * Keeps HTML text snapshots of documents keyed by document id and area: read one, all for a
 * document or all in total, upsert, and delete one or all for a document.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Text-Snapshots von Dokumenten.
/// </summary>
public interface IDokumentTextSnapshotRepository
{
    Task<IReadOnlyList<DokumentTextSnapshot>> GetForDokumentAsync(int dokumentId);
    Task<IReadOnlyList<DokumentTextSnapshot>> GetAlleAsync();
    Task<DokumentTextSnapshot?> GetAsync(int dokumentId, string bereich);
    Task UpsertAsync(int dokumentId, string bereich, string contentHtml);
    Task DeleteAsync(int dokumentId, string bereich);
    Task DeleteAllForDokumentAsync(int dokumentId);
}
