/*
 * Reads and writes the current company's email accounts through the Supabase client held by
 * DatabaseSupabase. Each method awaits EnsureSessionValidAsync before reading FirmenModel or
 * Session, and every filter or write uses the current company id, so callers never pass it.
 * UpsertAsync chooses update or insert from the account's Id. SetStandardAsync marks one account
 * as the default by first clearing the flag on all accounts.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database;

public class EmailKontenRepository : IEmailKontenRepository
{
    private readonly DatabaseSupabase databaseSupabase;

    public EmailKontenRepository(DatabaseSupabase databaseSupabase)
    {
        this.databaseSupabase = databaseSupabase;
    }

    public async Task<List<EmailKonto>> GetForCurrentFirmaAsync()
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var response = await databaseSupabase.Client.From<EmailKonto>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Order("sortierung", Ordering.Ascending)
            .Get();
        // Returns the accounts in ascending sortierung order as a new mutable list.
        return new List<EmailKonto>(response.Models);
    }

    public async Task<EmailKonto?> GetStandardAsync()
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        var response = await databaseSupabase.Client.From<EmailKonto>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("ist_standard", Operator.Equals, "true")
            .Get();
        // If several accounts carry the flag, the first returned one is used; null means no
        // default is set.
        return response.Models.Count > 0 ? response.Models[0] : null;
    }

    public async Task<EmailKonto> UpsertAsync(EmailKonto konto)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        // The company id is overwritten on every save, so any value the caller set there is
        // ignored.
        konto.FirmaId = databaseSupabase.FirmenModel.Id;

        // Private Konten ohne gesetzten Benutzer werden dem angemeldeten
        // User zugeordnet; ein bereits gesetzter Benutzer bleibt erhalten.
        if (konto.Typ == EmailKontoTyp.Privat)
        {
            if (konto.BenutzerId == null || konto.BenutzerId == Guid.Empty)
            {
                konto.BenutzerId = Guid.Parse(databaseSupabase.Session.User.Id);
            }
        }
        konto.GeaendertAm = DateTime.UtcNow;

        // An Id above zero is taken as an existing row and updated, restricted to the current
        // company; zero or below means a new account, and ErstelltAm is set only on that insert
        // path.
        if (konto.Id > 0)
        {
            var response = await databaseSupabase.Client.From<EmailKonto>()
                .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                .Update(konto);
            // Prefers the row returned by the server; with an empty response the modified input
            // object is returned.
            return response.Models.Count > 0 ? response.Models[0] : konto;
        }
        else
        {
            konto.ErstelltAm = DateTime.UtcNow;
            var response = await databaseSupabase.Client.From<EmailKonto>().Insert(konto);
            return response.Models.Count > 0 ? response.Models[0] : konto;
        }
    }

    public async Task DeleteAsync(int id)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;
        await databaseSupabase.Client.From<EmailKonto>()
            .Filter("id", Operator.Equals, id)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Delete();
    }

    /// <summary>
    /// Two separate updates: every account of the company is first set to not standard, then only
    /// the given id is set. The order matters, since the reverse would clear the new default again.
    /// If the id does not belong to the company, no account is left as standard.
    /// </summary>
    public async Task SetStandardAsync(int id)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        var firmaId = databaseSupabase.FirmenModel.Id;

        // alle deaktivieren
        await databaseSupabase.Client.From<EmailKonto>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Set(x => x.IstStandard, false)
            .Update();
        // gewählten aktivieren
        await databaseSupabase.Client.From<EmailKonto>()
            .Filter("id", Operator.Equals, id)
            .Filter("firma_id", Operator.Equals, firmaId)
            .Set(x => x.IstStandard, true)
            .Update();
    }
}
