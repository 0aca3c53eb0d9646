/*
 * Keeps one colour key per mail folder of the current company, addressed by company, account id
 * and folder path. GetColorsAsync returns every colour row of the company. SetColorAsync first
 * looks up the matching row, then deletes, updates or inserts it, depending on whether a colour is
 * given and whether a row exists. Both methods await the session check before they read the
 * company id from the session object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;

namespace BribeRio.Database
{
    public class EmailFolderColorRepository : IEmailFolderColorRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailFolderColorRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<IReadOnlyList<EmailFolderColorModel>> GetColorsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client.From<EmailFolderColorModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Get();
            return response.Models;
        }

        public async Task SetColorAsync(int kontoId, string folderPath, string colorKey)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            var res = await databaseSupabase.Client.From<EmailFolderColorModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("folder_path", Constants.Operator.Equals, folderPath ?? "")
                .Get();
            // If several rows match, only the first is changed or deleted.
            var row = res.Models.Count > 0 ? res.Models[0] : null;

            // A null colour key means "remove the colour": an existing row is deleted, and with no
            // row there is nothing to do.
            if (colorKey == null)
            {
                if (row != null) await databaseSupabase.Client.From<EmailFolderColorModel>().Where(x => x.Id == row.Id).Delete();
                return;
            }

            if (row != null)
            {
                // The row that was found keeps its id, company, account and path, and only the
                // colour and timestamp change.
                row.ColorKey = colorKey;
                row.UpdatedAt = DateTime.UtcNow;
                await databaseSupabase.Client.From<EmailFolderColorModel>().Where(x => x.Id == row.Id).Update(row);
            }
            else
            {
                // No row exists yet, so a new one is built from the same company, account and
                // normalised path used in the lookup.
                var model = new EmailFolderColorModel
                {
                    FirmaId = firmaId,
                    KontoId = kontoId,
                    FolderPath = folderPath ?? "",
                    ColorKey = colorKey,
                    UpdatedAt = DateTime.UtcNow
                };
                await databaseSupabase.Client.From<EmailFolderColorModel>().Insert(model);
            }
        }
    }
}
