/*
 * Implements the snapshot repository without storing anything. The list reads return the same
 * shared empty list, GetAsync returns null, and every write or delete completes at once without
 * effect.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public sealed class NullDokumentTextSnapshotRepository : IDokumentTextSnapshotRepository
{
    /// <summary>
    /// One shared empty instance serves all list calls.
    /// </summary>
    private static readonly IReadOnlyList<DokumentTextSnapshot> Empty = new List<DokumentTextSnapshot>();

    public Task<IReadOnlyList<DokumentTextSnapshot>> GetForDokumentAsync(int dokumentId) => Task.FromResult(Empty);

    public Task<IReadOnlyList<DokumentTextSnapshot>> GetAlleAsync() => Task.FromResult(Empty);

    /// <summary>
    /// Callers must handle a null result, since no snapshot is ever found.
    /// </summary>
    public Task<DokumentTextSnapshot> GetAsync(int dokumentId, string bereich) => Task.FromResult<DokumentTextSnapshot>(null);

    public Task UpsertAsync(int dokumentId, string bereich, string contentHtml) => Task.CompletedTask;

    public Task DeleteAsync(int dokumentId, string bereich) => Task.CompletedTask;

    public Task DeleteAllForDokumentAsync(int dokumentId) => Task.CompletedTask;
}
