/*
 * Reads and writes company roles through the injected Supabase client. Single-role reads and
 * deletes filter on both the company id and the role id, so a role is only found through its own
 * company, while the list read returns every role of one company.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class FirmaRoleRepositorySupabase : IFirmaRoleRepository
    {
        private readonly BribeRioSupabaseClient _client;
        public FirmaRoleRepositorySupabase(BribeRioSupabaseClient client)
        {
            _client = client;
        }

        /// <summary>
        /// A role id that exists under another company gives null here, because both conditions
        /// must match.
        /// </summary>
        public async Task<FirmaRole?> GetRoleByIdAsync(int firma_id,long roleId)
        {
            var response = await _client.From<FirmaRole>()
                .Where(x => x.FirmaId == firma_id && x.Id == roleId)
                .Get();

            return response.Models.FirstOrDefault();
        }

        public async Task<List<FirmaRole>> GetRolesAsync(int firma_id)
        {
            var response= await _client.From<FirmaRole>()
                .Where(x => x.FirmaId == firma_id)
                .Get();


            // Sorting by Name happens in memory after the rows are fetched.
            return response.Models
                .OrderBy(x => x.Name)
                .ToList();
        }

        public async Task<FirmaRole> AddRoleAsync(FirmaRole role)
        {
            var response = await _client.From<FirmaRole>()
                .Insert(role);

            return response.Models.First();
        }

        public async Task<FirmaRole?> UpdateRoleAsync(FirmaRole role)
        {
            var response = await _client.From<FirmaRole>()
                .Update(role);

            // Despite the nullable return type, First() throws when the update response carries no
            // rows instead of returning null.
            return response.Models.First();
        }

        public async Task DeleteRoleAsync(int firma_id,long roleId)
        {
            // When no row matches both ids, nothing is deleted and no error is raised here.
            await _client.From<FirmaRole>()
                .Where(x => x.FirmaId == firma_id && x.Id == roleId)
                .Delete();
        }
    }
}
