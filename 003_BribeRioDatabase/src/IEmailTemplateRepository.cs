/*
 * Declares the storage contract for e-mail templates, their folders and records of sent templates;
 * callers receive templates and folders as observable collections.
 */
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IEmailTemplateRepository
    {
        Task<EmailTemplatesSendedModel> AddSendedTemplateAsync(EmailTemplatesSendedModel model);

        Task<EmailTemplatesModel> AddTemplateAsync(EmailTemplatesModel model);

        Task<EmailTemplatesModel> UpdateTemplateAsync(EmailTemplatesModel model);

        Task<bool> DeleteTemplateAsync(int id);

        Task<ObservableCollection<EmailTemplatesModel>> GetTemplatesForCurrentFirmaAsync();

        /// <summary>
        /// Unlike the other getters, this one takes the firm id as an argument.
        /// </summary>
        Task<ObservableCollection<EmailTemplatesSendedModel>> GetSendedTemplatesForFirmaAsync(int firma_id);

        Task<ObservableCollection<EmailTemplateFolder>> GetFoldersForCurrentFirmaAsync();

        Task<EmailTemplateFolder> AddFolderAsync(EmailTemplateFolder folder);

        Task<EmailTemplateFolder> UpdateFolderAsync(EmailTemplateFolder folder);

        Task<bool> DeleteFolderAsync(int id);

        /// <summary>
        /// The default returns a faulted task instead of throwing directly, so an implementation
        /// without an override fails only when the call is awaited.
        /// </summary>
        Task<bool> UpdateUebersetzungenAsync(int id, string uebersetzungen)
            => Task.FromException<bool>(new NotSupportedException(
                "UpdateUebersetzungenAsync wird von dieser Datenbank nicht unterstuetzt."));
    }
}
