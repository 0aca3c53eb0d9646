/*
 * Extends the stock repository with reads and writes for inventory headers, inventory positions
 * and location history, plus booking of inventory differences; all members are asynchronous.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database.Lager
{
    /// <summary>
    /// Inherits IEbayLagerRepository, so any implementation must also provide its eight members.
    /// </summary>
    public interface IInventurRepository : IEbayLagerRepository
    {
        Task<Lagerbestand> TryGetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId);
        Task<LagerOrt> UpdateLagerort(LagerOrt ort);
        Task<bool> HatKindArtikelAsync(int produktId);
        Task<LagerplatzHistorie> AddHistorieAsync(LagerplatzHistorie historie);
        Task<LagerplatzInventur> UpdateInventurAsync(LagerplatzInventur inventur);
        Task<LagerplatzInventur> GetInventurAsync(int inventurId);
        Task<InventurPosition> InsertInventurPositionAsync(InventurPosition position);
        Task<InventurPosition> UpdateInventurPositionAsync(InventurPosition position);
        /// <summary>
        /// Returns a bool rather than the updated position, and also takes an expected
        /// serial-number JSON string, which UpdateInventurPositionAsync does not.
        /// </summary>
        Task<bool> TryUpdateInventurPositionAsync(InventurPosition position, string erwarteteSeriennummernJson);
        Task<InventurPosition> GetInventurPositionAsync(int positionId);
        Task<List<InventurPosition>> GetInventurPositionenAsync(int inventurId);
        /// <summary>
        /// limit defaults to 200 when the caller omits it.
        /// </summary>
        Task<List<LagerplatzInventur>> GetInventurenAsync(int limit = 200);
        Task<List<string>> GetInventurNummernAsync(int jahr);
        /// <summary>
        /// Returns an unnamed tuple of two LagerplatzInventur values, so callers read them as Item1
        /// and Item2.
        /// </summary>
        Task<(LagerplatzInventur, LagerplatzInventur)> InsertInventurExklusivAsync(LagerplatzInventur inventur);
        Task<InventurBuchungsErgebnis> BucheInventurdifferenzenAsync(InventurBuchungsAuftrag auftrag);
        /// <summary>
        /// Takes an expected and a new InventurStatus together with three position counts, and
        /// returns a bool.
        /// </summary>
        Task<bool> UpdateInventurKopfzahlenAsync(int inventurId, InventurStatus erwarteterStatus, InventurStatus neuerStatus, int positionenGesamt, int positionenGezaehlt, int positionenMitAbweichung);
        Task<List<Lagerbestand>> GetLagerbestaendeByLagerortAsync(int firmaId, int lagerortId);
    }
}
