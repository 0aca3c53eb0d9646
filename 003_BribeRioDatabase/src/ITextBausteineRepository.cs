/*
 * Declares async create, read, update and delete calls for document text blocks; add and update
 * return the model, while delete takes only the id.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface ITextBausteineRepository
    {
        Task<ObservableCollection<DokumentBausteinModel>> GetTextBausteineAsync();
        Task<DokumentBausteinModel> GetByIdAsync(int id);
        Task<DokumentBausteinModel> AddTextBausteinAsync(DokumentBausteinModel text);
        Task<DokumentBausteinModel> UpdateTextBausteinAsync(DokumentBausteinModel item);
        Task DeleteTextBausteinAsync(int id);
    }
}
