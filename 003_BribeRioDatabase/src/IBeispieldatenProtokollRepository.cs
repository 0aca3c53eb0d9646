/*
 * Keeps a log of created sample data: list all, count, add one entry, delete one by id, or delete
 * all.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Protokoll der angelegten Beispieldaten.
/// </summary>
public interface IBeispieldatenProtokollRepository
{
    Task<List<BeispieldatenProtokollEintrag>> GetAlleAsync();
    Task<int> ZaehleAsync();
    Task<BeispieldatenProtokollEintrag> AddAsync(BeispieldatenProtokollEintrag eintrag);
    Task LoescheAsync(int id);
    Task LoescheAlleAsync();
}
