/*
 * Manages typed links between documents, always scoped by a company id: add and remove, direct
 * parents and children, whole chains up or down, all links, links for a set of documents, and the
 * dunning history of one invoice.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Verknüpfungen zwischen Dokumenten.
/// </summary>
public interface IDokumentLinksRepository
{
    Task AddLinkAsync(int firmaId, int fromDokId, int toDokId, string linkType, Guid? userId = null, string? metaJson = null);
    Task<int> RemoveLinkAsync(int firmaId, int fromDokId, int toDokId, string? linkType = null);
    Task<List<DokumentLink>> GetParentsAsync(int firmaId, int dokId);
    Task<List<DokumentLink>> GetChildrenAsync(int firmaId, int dokId);
    /// <summary>
    /// Both chain reads take maxDepth, 25 by default, as their depth limit.
    /// </summary>
    Task<List<DokumentLink>> GetChainUpAsync(int firmaId, int dokId, int maxDepth = 25);
    Task<List<DokumentLink>> GetChainDownAsync(int firmaId, int dokId, int maxDepth = 25);
    Task<List<Dokument>> GetMahnungHistoryForRechnungAsync(int firmaId, int rechnungId);
    Task<List<DokumentLink>> GetAllAsync(int firmaId);
    Task<List<DokumentLink>> GetLinksForDokumentsAsync(int firmaId, IReadOnlyCollection<int> dokumentIds);
}
