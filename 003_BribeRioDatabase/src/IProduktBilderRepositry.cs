/*
 * Declares the async data-access contract for product images. Images are read and deleted either
 * individually or by article id, and there are calls for reordering and for an upsert of a whole
 * range.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IProduktBilderRepositry
    {
        Task<ObservableCollection<ProduktBild>> GetByArtikelIdAsync(int artikelId);
        Task<ObservableCollection<ProduktBild>> GetAllAsync();
        Task<ProduktBild> AddAsync(ProduktBild item);
        Task<bool> UpdateAsync(ProduktBild item);
        Task<bool> DeleteAsync(ProduktBild item);
        Task<bool> DeleteByArtikelIdAsync(int artikelId);
        /// <summary>
        /// Receives the complete ordered list for one article and reports the result as a bool.
        /// </summary>
        Task<bool> SaveOrderAsync(int artikelId, ObservableCollection<ProduktBild> ordered);
        Task<ObservableCollection<ProduktBild>> AddOrUpdateRangeAsync(ObservableCollection<ProduktBild> produktBilder, int produktID);

    }
}
