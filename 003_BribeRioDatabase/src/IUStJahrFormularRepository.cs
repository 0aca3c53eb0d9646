/*
 * Lists, adds and updates saved annual VAT form records; AddAsync returns a record.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Datensätze des USt-Jahresformulars.
/// </summary>
public interface IUStJahrFormularRepository
{
    Task<List<UStJahrFormularDatensatz>> GetListAsync();
    Task<UStJahrFormularDatensatz> AddAsync(UStJahrFormularDatensatz stand);
    Task UpdateAsync(UStJahrFormularDatensatz stand);
}
