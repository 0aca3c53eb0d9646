/*
 * Declares create, read, update and delete calls for the company's bank accounts, where
 * SetStandardAsync marks one account as standard by id.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IFirmaBankverbindungRepository
    {
        Task<ObservableCollection<FirmaBankverbindung>> GetAllAsync();
        Task<FirmaBankverbindung> AddAsync(FirmaBankverbindung model);
        Task<FirmaBankverbindung> UpdateAsync(FirmaBankverbindung model);
        Task DeleteAsync(int id);
        Task SetStandardAsync(int id);
    }
}
