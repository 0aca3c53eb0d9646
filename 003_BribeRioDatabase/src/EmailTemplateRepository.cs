/*
 * Stores email templates, template folders and records of sent templates for the firm held in
 * DatabaseSupabase.FirmenModel. Each method first calls EnsureSessionValidAsync and then works
 * through the Supabase Postgrest client. Insert and update methods stamp the session user's id and
 * the current firm id onto the passed object before sending, overwriting what the caller set. They
 * return the row the server sends back, or null when none comes back. Reads wrap the returned
 * models in an ObservableCollection. Folder deletion first detaches the folder's templates and
 * then removes the folder.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class EmailTemplateRepository : IEmailTemplateRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailTemplateRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Guid.Parse throws when the session's user id is not a GUID, and the insert is then never
        /// attempted. The passed model is changed in place.
        /// </summary>
        public async Task<EmailTemplatesSendedModel> AddSendedTemplate(EmailTemplatesSendedModel emailTemplatesSendedModel)
        {
            await databaseSupabase.EnsureSessionValidAsync();
           
            emailTemplatesSendedModel.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            emailTemplatesSendedModel.FirmaID = databaseSupabase.FirmenModel.Id;

            ModeledResponse<EmailTemplatesSendedModel> dd  = await databaseSupabase.Client.From<EmailTemplatesSendedModel>().Insert(emailTemplatesSendedModel);

            if (dd.Models.Count == 0) return null;

            return dd.Model;
        }

        /// <summary>
        /// Runs the same stamping, insert and null-on-empty steps as AddSendedTemplate.
        /// </summary>
        public async Task<EmailTemplatesSendedModel> AddSendedTemplateAsync(EmailTemplatesSendedModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            model.FirmaID = databaseSupabase.FirmenModel.Id;

            ModeledResponse<EmailTemplatesSendedModel> dd = await databaseSupabase.Client.From<EmailTemplatesSendedModel>().Insert(model);

            if (dd.Models.Count == 0) return null;

            return dd.Model;
        }

        /// <summary>
        /// The caller's object keeps the stamped user and firm ids even if the insert then fails.
        /// </summary>
        public async Task<EmailTemplatesModel> AddTemplate(EmailTemplatesModel currentEmailTemplatesModels)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            currentEmailTemplatesModels.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            currentEmailTemplatesModels.FirmaID = databaseSupabase.FirmenModel.Id;

            ModeledResponse<EmailTemplatesModel> dd = await databaseSupabase.Client.From<EmailTemplatesModel>().Insert(currentEmailTemplatesModels);
            if (dd.Models.Count > 0)
                return dd.Model;

            return null;
        }

        public async Task<EmailTemplatesModel> AddTemplateAsync(EmailTemplatesModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            model.FirmaID = databaseSupabase.FirmenModel.Id;

            ModeledResponse<EmailTemplatesModel> dd = await databaseSupabase.Client.From<EmailTemplatesModel>().Insert(model);

            if (dd.Models.Count == 0) return null;

            return dd.Model;
        }

        public async Task<bool> DeleteTemplateAsync(int iD)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // The firm condition leaves a template with the same ID in another firm untouched.
            await databaseSupabase.Client.From<EmailTemplatesModel>().Where(x => x.ID== iD && x.FirmaID == databaseSupabase.FirmenModel.Id).Delete();

            // Returns true whether or not any row matched; failures surface only as exceptions
            // from Delete.
            return true;
        }

        /// <summary>
        /// Filters by the firma_id argument, not by the session's firm, so the result depends
        /// entirely on what the caller passes. The query is the same as in
        /// GetSendedTemplatesForFirmaAsync.
        /// </summary>
        public async Task<ObservableCollection<EmailTemplatesSendedModel>> GetSendedTemplatesForCurrentFirmaAsync(int firma_id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            ModeledResponse<EmailTemplatesSendedModel> response;
            response = await databaseSupabase.Client.From<EmailTemplatesSendedModel>().Where(x => x.FirmaID == firma_id).Get();
            return new ObservableCollection<EmailTemplatesSendedModel>(response.Models);

          
        }



        public async Task<ObservableCollection<EmailTemplatesSendedModel>> GetSendedTemplatesForFirmaAsync(int firma_id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

          
            ModeledResponse<EmailTemplatesSendedModel> response;
            response = await databaseSupabase.Client.From<EmailTemplatesSendedModel>().Where(x => x.FirmaID == firma_id).Get();
          
           

            return new ObservableCollection<EmailTemplatesSendedModel>(response.Models);

          
        }



        public async Task<ObservableCollection<EmailTemplatesModel>> GetTemplatesForCurrentFirmaAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            ModeledResponse<EmailTemplatesModel> response;
            response = await databaseSupabase.Client.From<EmailTemplatesModel>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
            return new ObservableCollection<EmailTemplatesModel>(response.Models);
        }

        public async Task<EmailTemplatesModel> UpdateTemplate(EmailTemplatesModel currentEmailTemplatesModels)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            currentEmailTemplatesModels.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            currentEmailTemplatesModels.FirmaID = databaseSupabase.FirmenModel.Id;

            // The row is chosen by ID alone. The FirmaID stamped above is written into the row
            // rather than used to restrict which row is updated.
            ModeledResponse<EmailTemplatesModel> dd = await databaseSupabase.Client.From<EmailTemplatesModel>().Where(x => x.ID == currentEmailTemplatesModels.ID).Update(currentEmailTemplatesModels);

            if (dd.Models.Count > 0)
                return dd.Model;

            return null;
        }


        /// <summary>
        /// Runs the same steps as UpdateTemplate and returns null when no updated row comes back.
        /// </summary>
        public async Task<EmailTemplatesModel> UpdateTemplateAsync(EmailTemplatesModel model)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            model.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
                model.FirmaID = databaseSupabase.FirmenModel.Id;

            ModeledResponse<EmailTemplatesModel> dd = await databaseSupabase.Client.From<EmailTemplatesModel>().Where(x => x.ID == model.ID).Update(model);

            if (dd.Models.Count == 0) return null;

            return dd.Model;
        }

        public async Task<ObservableCollection<EmailTemplateFolder>> GetFoldersForCurrentFirmaAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<EmailTemplateFolder>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Get();
            return new ObservableCollection<EmailTemplateFolder>(response.Models);
        }

        public async Task<EmailTemplateFolder> AddFolderAsync(EmailTemplateFolder folder)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Folders receive only the firm id; unlike templates, no user id is set.
            folder.FirmaID = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client.From<EmailTemplateFolder>().Insert(folder);
            return response.Models.Count == 0 ? null : response.Model;
        }

        public async Task<EmailTemplateFolder> UpdateFolderAsync(EmailTemplateFolder folder)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            folder.FirmaID = databaseSupabase.FirmenModel.Id;
            // As with templates, the row is selected by ID only and then given the current firm
            // id.
            var response = await databaseSupabase.Client.From<EmailTemplateFolder>()
                .Where(x => x.ID == folder.ID)
                .Update(folder);
            return response.Models.Count == 0 ? null : response.Model;
        }

        /// <summary>
        /// Löschen eines Ordners.
        /// Setzt alle Vorlagen, die noch diesem Ordner zugeordnet sind, auf "ohne Ordner"
        /// (folder_id = null), bevor der Ordner entfernt wird (ON DELETE SET NULL).
        /// </summary>
        public async Task<bool> DeleteFolderAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Read once, so the template lookup and the folder delete both use the same firm.
            int firmaId = databaseSupabase.FirmenModel.Id;

            // 1) Templates in diesem Ordner lösen
            var betroffen = await databaseSupabase.Client.From<EmailTemplatesModel>()
                .Filter("folder_id", Constants.Operator.Equals, id)
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Get();

            // Each template is updated with its own request. If one request throws, the templates
            // already handled stay detached and the folder is not deleted.
            foreach (var t in betroffen.Models)
            {
                // The whole model is sent back, so its other fields are written with the values
                // just read.
                t.FolderId = null;
                await databaseSupabase.Client.From<EmailTemplatesModel>()
                    .Where(x => x.ID == t.ID)
                    .Update(t);
            }

            // 2) Ordner löschen
            await databaseSupabase.Client.From<EmailTemplateFolder>()
                .Where(x => x.ID == id && x.FirmaID == firmaId)
                .Delete();

            // Returns true once both steps have run, however many templates or folders matched.
            return true;
        }
    }
}
