/*
 * Stores an optional color per mail folder, keyed by company, account id and folder path, in a
 * Supabase table. GetColorsAsync loads every color row of the current company in one query.
 * SetColorAsync looks up the single matching row and then deletes, updates or inserts it. Both
 * first await EnsureSessionValidAsync and then read the company id from the shared
 * DatabaseSupabase instance.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;

namespace BribeRio.Database;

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
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Get();
        return response.Models;
    }

    public async Task SetColorAsync(int kontoId, string folderPath, string? colorKey)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;

        // A null folderPath is looked up, and later stored, as the empty string, so null and ""
        // address the same row.
        var existing = await databaseSupabase.Client.From<EmailFolderColorModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("konto_id", Supabase.Postgrest.Constants.Operator.Equals, kontoId)
            .Filter("folder_path", Supabase.Postgrest.Constants.Operator.Equals, folderPath ?? "")
            .Get();
        // Only the first match is used; with no match, row stays null and decides between the
        // insert and update paths below.
        var row = existing.Models.Count > 0 ? existing.Models[0] : null;

        // A null colorKey means removing the color: an existing row is deleted, and when no row
        // exists nothing is written at all.
        if (colorKey == null)
        {
            if (row != null)
            {
                await databaseSupabase.Client.From<EmailFolderColorModel>()
                    .Where(x => x.Id == row.Id).Delete();
            }
            return;
        }
        if (row != null)
        {
            // The fetched row is changed in place and written back by its Id, so its company,
            // account and path stay as they were.
            row.ColorKey = colorKey;
            row.UpdatedAt = DateTime.UtcNow;
            await databaseSupabase.Client.From<EmailFolderColorModel>()
                .Where(x => x.Id == row.Id).Update(row);
        }
        else
        {
            var model = new EmailFolderColorModel
            {
                FirmaId = firmaId,
                KontoId = kontoId,
                FolderPath = folderPath ?? "",
                ColorKey = colorKey,
                UpdatedAt = DateTime.UtcNow,
            };
            await databaseSupabase.Client.From<EmailFolderColorModel>().Insert(model);
        }
    }
}
