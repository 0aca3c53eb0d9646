/*
 * Declares async storage for email drafts, which are saved, listed, loaded per customer, document
 * and document type, and deleted by draft key.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailDraftRepository
    {
        Task<EmailDraftModel> SaveDraftAsync(EmailDraftModel model);
        Task<EmailDraftModel> LoadLatestDraftAsync(int? kundeId, int? dokumentId, string dokumentArt);
        Task<List<EmailDraftModel>> ListDraftsAsync();
        /// <summary>
        /// Takes the revision the caller expects and reports the outcome as a bool.
        /// </summary>
        Task<bool> DeleteByKeyAsync(string draftKey, long expectedRevision);
    }
}
