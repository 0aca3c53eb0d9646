/*
 * Lists, adds and updates saved DFV form records; only AddAsync returns a record.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Datensätze des DFV-Formulars.
/// </summary>
public interface IDfvFormularRepository
{
    Task<List<DfvFormularDatensatz>> GetListAsync();
    Task<DfvFormularDatensatz> AddAsync(DfvFormularDatensatz stand);
    Task UpdateAsync(DfvFormularDatensatz stand);
}
