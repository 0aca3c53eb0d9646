/*
 * Keeps per-folder sync state for email accounts, one row per company, account id and folder path.
 * GetAsync, GetAllAsync and RemoveAsync read or delete by those keys. UpsertAsync looks up an
 * existing row by the same three keys to choose between update and insert. BackfillKontoIdAsync
 * moves rows still stored with account id 0 onto a real account. Apart from that method's early
 * return, each method first awaits EnsureSessionValidAsync and scopes by the current company.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database;

public class EmailSyncStateRepository : IEmailSyncStateRepository
{
    private readonly DatabaseSupabase databaseSupabase;

    public EmailSyncStateRepository(DatabaseSupabase databaseSupabase)
    {
        this.databaseSupabase = databaseSupabase;
    }

    public async Task RemoveAsync(int kontoId, string folderPath)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        await databaseSupabase.Client.From<EmailSyncStateModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("konto_id", Supabase.Postgrest.Constants.Operator.Equals, kontoId)
            .Filter("folder_path", Supabase.Postgrest.Constants.Operator.Equals, folderPath)
            .Delete();
    }

    public async Task<EmailSyncStateModel> GetAsync(int kontoId, string folderPath)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var state = await databaseSupabase.Client.From<EmailSyncStateModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("konto_id", Supabase.Postgrest.Constants.Operator.Equals, kontoId)
            .Filter("folder_path", Supabase.Postgrest.Constants.Operator.Equals, folderPath)
            .Get();
        // Returns the first matching row, or null when no state has been stored for that folder
        // yet.
        return state.Models.Count > 0 ? state.Models[0] : null;
    }

    public async Task<IReadOnlyList<EmailSyncStateModel>> GetAllAsync(int kontoId)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var response = await databaseSupabase.Client.From<EmailSyncStateModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("konto_id", Supabase.Postgrest.Constants.Operator.Equals, kontoId)
            .Get();
        // Returns every folder state of one account within the current company.
        return response.Models;
    }

    public async Task UpsertAsync(EmailSyncStateModel state)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        // The session user id and the company id are written into the passed object, replacing
        // what the caller set; Guid.Parse throws if the session user id is not a GUID.
        state.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
        state.FirmaId = databaseSupabase.FirmenModel.Id;

        int firmaId = state.FirmaId;
        var checkResponse = await databaseSupabase.Client.From<EmailSyncStateModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("konto_id", Supabase.Postgrest.Constants.Operator.Equals, state.KontoId)
            .Filter("folder_path", Supabase.Postgrest.Constants.Operator.Equals, state.FolderPath)
            .Get();

        if (checkResponse.Models.Count > 0)
        {
            // Copying the found row's Id onto the state ties the following Update to that existing
            // row.
            state.Id = checkResponse.Models[0].Id;
            await databaseSupabase.Client.From<EmailSyncStateModel>().Update(state);
        }
        else
        {
            await databaseSupabase.Client.From<EmailSyncStateModel>().Insert(state);
        }
    }

    public async Task BackfillKontoIdAsync(int kontoId)
    {
        // A kontoId of zero or less returns before any session check or query.
        if (kontoId <= 0) return;
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        // One bulk update moves every row of the company still holding 0 to kontoId: for example,
        // rows for folders A and B with konto_id 0 both get 5, while rows already linked to other
        // accounts stay unchanged.
        await databaseSupabase.Client.From<EmailSyncStateModel>()
            .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId)
            .Filter("konto_id", Supabase.Postgrest.Constants.Operator.Equals, 0)
            .Set(x => x.KontoId, kontoId)
            .Update();
    }
}
