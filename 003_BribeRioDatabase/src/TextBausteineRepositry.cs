using BribeRio.SharedModels;
using System.Collections.ObjectModel;
using System.Threading;

namespace BribeRio.Database
{
    /// <summary>
    /// Represents the repository implementation for managing text templates.
    /// </summary>
    public class TextBausteineRepositry : ITextBausteineRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextBausteineRepositry"/> class.
        /// </summary>
        /// <param name="databaseSupabase">The DatabaseSupabase instance.</param>
        public TextBausteineRepositry(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Retrieves all text blocks from the database.
        /// </summary>
        /// <returns>An ObservableCollection of text block information.</returns>
        public async Task<ObservableCollection<DokumentBausteinModel>> GetTextBausteineAsync()
        {
            // The lambda is passed to WithAutoRetryAsync and may run more than once, so everything
            // inside it must be safe to repeat.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Only blocks of the current company are returned. FirmenModel is read inside the
                // lambda, so each attempt uses the company current at that moment.
                return new ObservableCollection<DokumentBausteinModel>((await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get()).Models);
            }, CancellationToken.None);
        }

        /// <summary>
        /// Adds a new text block to the database.
        /// </summary>
        /// <param name="text">The text block to add.</param>
        /// <returns>The added text block.</returns>
        public async Task<DokumentBausteinModel> AddTextBausteinAsync(DokumentBausteinModel text)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Owner and company are overwritten on the passed object itself, and again on
                // every retry, so the caller sees the changed values afterwards.
                text.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
                text.FirmaID = databaseSupabase.FirmenModel.Id;
                return (await databaseSupabase.Client.From<DokumentBausteinModel>().Insert(text)).Model;
            }, CancellationToken.None);
        }

        /// <summary>
        /// Updates an existing text block in the database.
        /// </summary>
        /// <param name="item">The text block to update.</param>
        /// <returns>The updated text block.</returns>
        public async Task<DokumentBausteinModel> UpdateTextBausteinAsync(DokumentBausteinModel item)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The row is matched by ID only, and all fields of item are written.
                return (await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.ID == item.ID).Update(item)).Model;
            }, CancellationToken.None);
        }

        /// <summary>
        /// Deletes a text block from the database.
        /// </summary>
        /// <param name="selectedModel">The text block to delete.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task DeleteTextBausteinAsync(DokumentBausteinModel selectedModel)
        {
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.ID == selectedModel.ID).Delete();
            }, CancellationToken.None);
        }

        /// <summary>
        /// Retrieves a text block by its ID from the database.
        /// </summary>
        /// <param name="id">The ID of the text block to retrieve.</param>
        /// <returns>The text block with the specified ID, or null if not found.</returns>
        public async Task<DokumentBausteinModel> GetByIdAsync(int id)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                return (await databaseSupabase.Client.From<DokumentBausteinModel>().Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id).Get()).Model;
            }, CancellationToken.None);
        }

        /// <summary>
        /// Deletes a text block by its ID from the database.
        /// </summary>
        /// <param name="id">The ID of the text block to delete.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task DeleteTextBausteinAsync(int id)
        {
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client.From<DokumentBausteinModel>().Where(x => x.ID == id).Delete();
            }, CancellationToken.None);
        }

        /// <summary>
        /// Writes only the translations column of one block. Returns true when a row of the current
        /// company was updated.
        /// </summary>
        public async Task<bool> UpdateUebersetzungenAsync(int id, string? uebersetzungen)
        {
            // Ids of zero or less are rejected without contacting the database.
            if (id <= 0)
            {
                return false;
            }

            await databaseSupabase.EnsureSessionValidAsync();
            // The company filter keeps a block of another company from being changed even when its
            // id is known.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();

            // Null, empty and whitespace-only input all clear the column. For example, "  " is
            // stored as null.
            var payload = string.IsNullOrWhiteSpace(uebersetzungen) ? (string?)null : uebersetzungen;

            try
            {
                // This call is not wrapped in WithAutoRetryAsync, so a failure is not retried
                // here.
                var response = await databaseSupabase.Client
                    .From<DokumentBausteinModel>()
                    .Where(x => x.ID == id)
                    .Where(x => x.FirmaID == firmaId)
                    .Set(x => x.Uebersetzungen, payload)
                    .Update();

                // The result is false when no row matches both id and company.
                return response.Models.Count > 0;
            }
            catch (Exception ex) when (SprachFassungenNichtVerfuegbarException.IstFehlend(ex))
            {
                // Only errors that IstFehlend recognises are wrapped. All other exceptions
                // propagate unchanged.
                throw new SprachFassungenNichtVerfuegbarException(ex);
            }
        }
    }
}
