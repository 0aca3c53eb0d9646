/*
 * Declares async list, add, update and delete calls for UStVA records; only add returns the model.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IUStVARepository
    {
        Task<ObservableCollection<UStVAModel>> GetUStVAListAsync();
        Task<UStVAModel> AddUStVAAsync(UStVAModel m);
        Task UpdateUStVAAsync(UStVAModel m);
        Task DeleteUStVAAsync(int id);
    }
}
