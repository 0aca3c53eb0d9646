/*
 * Declares create, read, update and delete calls for company roles. Reads and deletes take the
 * company id together with a long role id. Add and update take the whole FirmaRole.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IFirmaRoleRepository
    {
        Task<FirmaRole> GetRoleByIdAsync(int firma_id, long roleId);
        Task<List<FirmaRole>> GetRolesAsync(int firma_id);
        Task<FirmaRole> AddRoleAsync(FirmaRole role);
        Task<FirmaRole> UpdateRoleAsync(FirmaRole role);
        Task DeleteRoleAsync(int firma_id, long roleId);
    }
}
