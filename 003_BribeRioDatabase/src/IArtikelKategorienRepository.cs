/*
 * Declares article category storage with a per-company listing whose includeInactive switch
 * defaults to false, single and bulk upsert, and deletion by id.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Artikelkategorien.
/// </summary>
public interface IArtikelKategorienRepository
{
    Task<List<ArtikelKategorie>> GetAllAsync(int firmaId, bool includeInactive = false);
    Task<ArtikelKategorie> UpsertAsync(ArtikelKategorie item);
    Task UpsertManyAsync(IEnumerable<ArtikelKategorie> items);
    Task DeleteAsync(int id);
}
