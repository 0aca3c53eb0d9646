/*
 * Declares reading a company by id and adding or updating one, with each call returning a Firma.
 */
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IFirmaRepository
    {
        Task<BribeRio.SharedModels.Firma> GetFirmaByIdAsync(int id);
        Task<BribeRio.SharedModels.Firma> AddFirmaAsync(BribeRio.SharedModels.Firma firma);
        Task<BribeRio.SharedModels.Firma> UpdateFirmaAsync(BribeRio.SharedModels.Firma existingModel);
    }
}
