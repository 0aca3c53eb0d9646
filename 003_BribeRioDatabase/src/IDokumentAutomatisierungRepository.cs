/*
 * Manages document automations with create, read, update and delete, plus their runs; runs are
 * listed for one automation or, with a null id, without that filter, and added only through
 * TryAddLaufAsync, which returns a bool.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Automatisierungen an Dokumenten.
/// </summary>
public interface IDokumentAutomatisierungRepository
{
    Task<List<DokumentAutomatisierung>> GetAutomatisierungenAsync();
    Task<DokumentAutomatisierung> AddAutomatisierungAsync(DokumentAutomatisierung a);
    Task UpdateAutomatisierungAsync(DokumentAutomatisierung a);
    Task DeleteAutomatisierungAsync(int id);
    Task<List<DokumentAutomatisierungLauf>> GetLaeufeAsync(int? automatisierungId = null);
    Task<bool> TryAddLaufAsync(DokumentAutomatisierungLauf lauf);
}
