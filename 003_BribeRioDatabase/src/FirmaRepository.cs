using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Represents the repository implementation for accessing FirmaModel entities in the database.
    /// </summary>
    public class FirmaRepository : IFirmaRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmaRepository"/> class.
        /// </summary>
        /// <param name="databaseSupabase">The database Supabase instance.</param>
        public FirmaRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Retrieves a FirmaModel entity by its ID.
        /// </summary>
        /// <param name="id">The ID of the FirmaModel entity.</param>
        /// <returns>The retrieved FirmaModel entity.</returns>
        public async Task<Firma> GetFirmaByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Model is the first matching row, or null when no row has this id. The query filters
            // by id only, not by company.
            return (await databaseSupabase.Client.From<Firma>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id).Get()).Model;
        }

        /// <summary>
        /// Adds a new FirmaModel entity to the database.
        /// </summary>
        /// <param name="firma">The FirmaModel entity to add.</param>
        /// <returns>The newly added FirmaModel entity with its ID.</returns>
        public async Task<Firma> AddFirmaAsync(Firma firma)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The owner is always taken from the signed-in session, so any User_Id the caller set
            // is replaced. Guid.Parse throws if the session user id is not a GUID.
            firma.User_Id = System.Guid.Parse(databaseSupabase.Session.User.Id);
            return (await databaseSupabase.Client.From<Firma>().Insert(firma)).Model;
        }

        /// <summary>
        /// Updates an existing FirmaModel entity in the database.
        /// </summary>
        /// <param name="existingModel">The FirmaModel entity to update.</param>
        /// <returns>The updated FirmaModel entity.</returns>
        public async Task<Firma> UpdateFirmaAsync(Firma existingModel)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The change date is set here in local time, so any value the caller supplied is
            // overwritten before the update is sent.
            existingModel.Aenderungsdatum = DateTime.Now;
            // The row is chosen by Id alone, and the whole model is written back.
            return (await databaseSupabase.Client.From<Firma>().Where(x => x.Id == existingModel.Id).Update(existingModel)).Model;
        }
    }
}
