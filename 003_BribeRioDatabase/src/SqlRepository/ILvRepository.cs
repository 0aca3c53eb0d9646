/*
 * Declares the asynchronous data access for LV projects, the elements filed under a project id,
 * and text blocks that can be filtered by gewerk; every method accepts an optional cancellation
 * token.
 */
using BribeRio.SharedModels.Lv;

namespace BribeRio.Database.SqlRepository;

public interface ILvRepository
{
	Task<List<LvProjekt>> GetAllProjekteAsync(CancellationToken ct = default);
	Task<LvProjekt?> GetProjektByIdAsync(int id, CancellationToken ct = default);
	Task<int> InsertProjektAsync(LvProjekt projekt, CancellationToken ct = default);
	Task UpdateProjektAsync(LvProjekt projekt, CancellationToken ct = default);
	Task DeleteProjektAsync(int id, CancellationToken ct = default);

	Task<List<LvElement>> GetElementeByProjektAsync(int lvProjektId, CancellationToken ct = default);
	Task<int> InsertElementAsync(LvElement element, CancellationToken ct = default);
	Task UpdateElementAsync(LvElement element, CancellationToken ct = default);
	Task DeleteElementAsync(int id, CancellationToken ct = default);
	/// <summary>
	/// Removes the elements by project id, unlike DeleteElementAsync, which takes the id of a
	/// single element.
	/// </summary>
	Task DeleteElementeByProjektAsync(int lvProjektId, CancellationToken ct = default);

	/// <summary>
	/// Leaving out gewerk passes null as the filter argument.
	/// </summary>
	Task<List<LvTextbaustein>> GetTextbausteineAsync(string? gewerk = null, CancellationToken ct = default);
	Task<int> InsertTextbausteinAsync(LvTextbaustein baustein, CancellationToken ct = default);
	Task UpdateTextbausteinAsync(LvTextbaustein baustein, CancellationToken ct = default);
	Task DeleteTextbausteinAsync(int id, CancellationToken ct = default);
}
