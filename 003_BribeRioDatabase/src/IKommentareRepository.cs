/*
 * Declares the asynchronous comment contract. The list reads return an ObservableCollection for
 * change-notifying views, and the per-object lookup takes an objektId together with a modul
 * string.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Repository-Schnittstelle für Kommentare.
    /// </summary>
    public interface IKommentareRepository
    {
        Task<ObservableCollection<KommentarModel>> GetKommentareAsync();
        Task<ObservableCollection<KommentarModel>> GetKommentareByObjektAsync(int objektId, string modul);
        Task<KommentarModel> GetByIdAsync(int id);
        Task<KommentarModel> AddKommentarAsync(KommentarModel kommentar);
        Task<KommentarModel> UpdateKommentarAsync(KommentarModel kommentar);
        Task DeleteKommentarAsync(int id);
    }
}
