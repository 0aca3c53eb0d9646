using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Ansichten;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// CRUD fuer die modulabhaengigen gespeicherten Ansichten.
/// </summary>
public interface IModulAnsichtenRepository
{
    /// <summary>Liefert die Ansichten des Moduls; <paramref name="modul"/> <c>null</c> → alle Module.</summary>
    Task<IReadOnlyList<ModulAnsicht>> GetAnsichtenAsync(string? modul, CancellationToken ct = default);

    /// <summary>
    /// Add returns a view, while Update and Delete return only a Task.
    /// </summary>
    Task<ModulAnsicht> AddAsync(ModulAnsicht ansicht, CancellationToken ct = default);
    Task UpdateAsync(ModulAnsicht ansicht, CancellationToken ct = default);
    /// <summary>
    /// Ids of saved views are long, unlike the int ids used by the other repositories.
    /// </summary>
    Task DeleteAsync(long id, CancellationToken ct = default);
}
