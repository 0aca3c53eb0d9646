/*
 * Declares the asynchronous operations for reading and writing Lagerbestand, Lagerbewegung,
 * LagerOrt and LagerplatzInventur records; every member returns a Task, and the interface itself
 * sets no order between the calls.
 */
using BribeRio.SharedModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.Lager
{
    public interface IEbayLagerRepository
    {
        /// <summary>
        /// Returns an ObservableCollection, which raises change notifications, so the result can be
        /// bound to a view as it is.
        /// </summary>
        Task<ObservableCollection<Lagerbestand>> GetLagerbestaendeAsync(int firma_id, int produktId);
        Task<Lagerbewegung> AddBewegungAsync(Lagerbewegung bev);
        Task<Lagerbestand> UpdateLagerbestandAsync(Lagerbestand item);
        Task<LagerOrt> InsertLagerort(LagerOrt ort);
        Task DeleteLagerbestandByIdAsync(int lagerbestandId);
        Task<Lagerbestand> AddOrUpdateAsync(Lagerbestand lagerbestand);
        Task<ObservableCollection<LagerOrt>> GetLagerorteAsync(int firmaId);
        /// <summary>
        /// Unlike the other getters it takes neither a firm id nor a product id.
        /// </summary>
        Task<List<LagerplatzInventur>> GetOffeneInventurenAsync();
    }
}
