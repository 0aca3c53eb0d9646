/*
 * Lists, adds and updates saved EÜR form records of type EuerFormularDatensatz from the Tax.Euer
 * namespace.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Tax.Euer;

namespace BribeRio.Database;

/// <summary>
/// Datensätze des EÜR-Formulars.
/// </summary>
public interface IEuerFormularRepository
{
    Task<List<EuerFormularDatensatz>> GetListAsync();
    Task<EuerFormularDatensatz> AddAsync(EuerFormularDatensatz stand);
    Task UpdateAsync(EuerFormularDatensatz stand);
}
