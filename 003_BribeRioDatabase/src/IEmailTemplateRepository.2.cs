/*
 * Declares async storage for email templates, the folders they are sorted into, and records of
 * templates that were sent.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public interface IEmailTemplateRepository
    {
        /// <summary>
        /// Records a sent template, and GetSendedTemplatesForFirmaAsync reads these records back
        /// for an explicit company id.
        /// </summary>
        Task<EmailTemplatesSendedModel> AddSendedTemplateAsync(EmailTemplatesSendedModel model);
        Task<EmailTemplatesModel> AddTemplateAsync(EmailTemplatesModel model);
        Task<EmailTemplatesModel> UpdateTemplateAsync(EmailTemplatesModel model);
        /// <summary>
        /// Template and folder deletes report the outcome as a bool, while the add and update calls
        /// return the model.
        /// </summary>
        Task<bool> DeleteTemplateAsync(int id);
        /// <summary>
        /// Templates and folders are read for the current company, so no id is passed.
        /// </summary>
        Task<ObservableCollection<EmailTemplatesModel>> GetTemplatesForCurrentFirmaAsync();
        Task<ObservableCollection<EmailTemplatesSendedModel>> GetSendedTemplatesForFirmaAsync(int firma_id);
        Task<ObservableCollection<EmailTemplateFolder>> GetFoldersForCurrentFirmaAsync();
        Task<EmailTemplateFolder> AddFolderAsync(EmailTemplateFolder folder);
        Task<EmailTemplateFolder> UpdateFolderAsync(EmailTemplateFolder folder);
        Task<bool> DeleteFolderAsync(int id);
    }
}
