/*
 * Reads and writes the settings rows of a company in a Supabase table through the shared
 * DatabaseSupabase connection, matching rows by company id, which is mostly the Id of the current
 * FirmenModel. Each public method first awaits EnsureSessionValidAsync and only then queries
 * through the client. The two full AppConfig saves first load the stored AppConfig with
 * LeseGespeicherteAppConfigAsync and pass both the incoming and the stored config to several rule
 * helpers before writing. Most other methods use Set on a single column, so the remaining columns
 * of the row are not sent.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ebay.Vorlagen;

namespace BribeRio.Database;

public class EinstellungenRepositry : IEinstellungenRepository
{
    /// <summary>
    /// Shared connection that supplies the query client, the session check and the current company
    /// in FirmenModel; every query in this class goes through it.
    /// </summary>
    private readonly DatabaseSupabase databaseSupabase;

    public EinstellungenRepositry(DatabaseSupabase databaseSupabase)
    {
        this.databaseSupabase = databaseSupabase;
    }

    /// <summary>
    /// Filters by the current company's Id and returns response.Model, the single model of the
    /// response, rather than the Models list.
    /// </summary>
    public async Task<Firma_EinstellungenModel> GetEinstellungenAsync()
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var response = await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Get();

        return response.Model;
    }

    /// <summary>
    /// Uses Single for the given company id; UpdateKundengruppenAsync and UpdateCommunityKiAsync
    /// call this overload and treat a null result as a failure.
    /// </summary>
    public async Task<Firma_EinstellungenModel> GetEinstellungenAsync(long firma_id)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        return await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == firma_id)
            .Single();

    }

    /// <summary>
    /// Writes the whole settings model; before that, its AppConfig is passed together with the
    /// stored AppConfig to six rule helpers, in a fixed order.
    /// </summary>
    public async Task UpdateEinstellungenAsync(Firma_EinstellungenModel einstellungen)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        if (einstellungen?.AppConfig != null)
        {
            // Falls back to the current company when the model carries no positive id, e.g.
            // Firma_Id 0 with FirmenModel.Id 12 reads the stored config of company 12.
            var firmaId = einstellungen.Firma_Id > 0 ? einstellungen.Firma_Id : databaseSupabase.FirmenModel.Id;
            var gespeichert = await LeseGespeicherteAppConfigAsync(firmaId);
            SharedModels.Speicherorte.SpeicherorteFirma.VorDemAllgemeinenSpeichern(einstellungen.AppConfig, gespeichert);
            KundengruppenRegeln.BehalteKatalog(einstellungen.AppConfig, gespeichert);
            KontenrahmenRegeln.BehalteBestaetigung(einstellungen.AppConfig, gespeichert);
            BribeRio.SharedModels.Kontierung.GegenkontoZuordnungRegeln.BehalteNeuere(einstellungen.AppConfig, gespeichert);
            BribeRio.SharedModels.Community.CommunityKiRegeln.Behalte(einstellungen.AppConfig, gespeichert);
            BribeRio.SharedModels.Ki.EigeneKiRegeln.Behalte(einstellungen.AppConfig, gespeichert);
        }

        // The flag below is reset only after this update returns; if the update throws,
        // IstPlatzhalter keeps its old value.
        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Update(einstellungen);
        if (einstellungen?.AppConfig != null)
        {
            einstellungen.AppConfig.IstPlatzhalter = false;
        }
    }
    /// <summary>
    /// Returns the AppConfig of the first row for the company, or null when there is no row or that
    /// row has no AppConfig. It does not check the session itself, so each caller awaits
    /// EnsureSessionValidAsync first.
    /// </summary>
    private async Task<AppConfig?> LeseGespeicherteAppConfigAsync(int firmaId)
    {
        var response = await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == firmaId)
            .Get();

        return response.Models?.FirstOrDefault()?.AppConfig;
    }
    /// <summary>
    /// Saves the logo list by hand as an upsert: it looks up the company row, updates only its
    /// Logos column when it exists, and otherwise inserts a new row holding just Firma_Id and
    /// Logos.
    /// </summary>
    public async Task<ObservableCollection<LogoItemModel>> SaveOrUpdateFieldLogo(
     ObservableCollection<LogoItemModel> logoItems)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        int firma_id = databaseSupabase.FirmenModel.Id;

        var response = await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == firma_id)
            .Limit(1)
            .Get();

        // Limit(1) keeps at most one row, so FirstOrDefault here is either that row or null when
        // the company has no settings row yet.
        var existing = response.Models.FirstOrDefault();

        // ============================================
        // UPDATE
        // ============================================
        if (existing is not null)
        {
            // Matches by the row's own Id, so only the row found above is changed.
            var updated = await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Id == existing.Id)
                .Set(x => x.Logos, logoItems)
                .Update();

            // Prefers the logos as the server returned them and falls back to the passed list when
            // the response carries no rows.
            return updated.Models.FirstOrDefault()?.Logos ?? logoItems;
        }

        // ============================================
        // INSERT
        // ============================================
        Firma_EinstellungenModel newModel = new()
        {
            Firma_Id = firma_id,
            Logos = logoItems
        };

        var inserted = await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Insert(newModel);

        return inserted.Models.FirstOrDefault()?.Logos ?? logoItems;
    }

    /// <summary>
    /// Selects only firma_id and Logos and parses the raw JSON content of the response instead of
    /// its models, so only the Logos field of the first row has to be turned into objects.
    /// </summary>
    public async Task<ObservableCollection<LogoItemModel>> GetLogos()
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var response = await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Select("firma_id, Logos")
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Limit(1)
            .Get();

        // The content is expected to be a JSON array of rows, e.g. [{"firma_id":5,"Logos":[...]}].
        var json = response?.Content;

        if (string.IsNullOrWhiteSpace(json))
            return new ObservableCollection<LogoItemModel>();

        try
        {
            // JSON als JArray parsen
            var array = JArray.Parse(json);

            if (array.Count == 0)
                return new ObservableCollection<LogoItemModel>();

            // Erstes Element ist ein JObject
            var firstObj = array[0] as JObject;
            if (firstObj == null)
                return new ObservableCollection<LogoItemModel>();

            // LogoItems extrahieren
            var logoToken = firstObj["Logos"];

            // A missing or JSON null Logos value yields an empty collection, e.g.
            // [{"firma_id":5,"Logos":null}] returns no items.
            if (logoToken == null || logoToken.Type == JTokenType.Null)
                return new ObservableCollection<LogoItemModel>();

            // In ObservableCollection umwandeln
            return
                logoToken.ToObject<ObservableCollection<LogoItemModel>>()
                ?? new ObservableCollection<LogoItemModel>();
        }
        catch
        {
            // Any parse or conversion error also yields an empty collection, so the caller never
            // receives null.
            return new ObservableCollection<LogoItemModel>();
        }
    }

    /// <summary>
    /// Replaces RechnungConfig on the company's row, or inserts a row with only Firma_Id and
    /// RechnungConfig when none is found.
    /// </summary>
    public async Task<RechnungConfig> SaveOrUpdateFieldRechnungConfig(RechnungConfig cfg)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var response = await databaseSupabase.Client
        .From<Firma_EinstellungenModel>()
        .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
        .Limit(1)
        .Single();

        var existing = response;

        if (existing != null)
        {
            // The existing model is written back as a whole, so its other columns are sent again
            // as they were read.
            existing.RechnungConfig = cfg;

            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Id == existing.Id)
                .Update(existing);
        }
        else
        {
            var newEntry = new Firma_EinstellungenModel();
            newEntry.Firma_Id = databaseSupabase.FirmenModel.Id;

            newEntry.RechnungConfig = cfg;

            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Insert(newEntry);
        }

        // Returns the passed config itself, not a value read back from the server.
        return cfg;
    }

    /// <summary>
    /// Only the EbayVorlage1Model column is set; every row with the current Firma_Id is updated,
    /// and when none exists nothing is written and no row is created.
    /// </summary>
    public async Task UpdateEbayVorlage1(BribeRio.SharedModels.Ebay.Vorlagen.EbayVorlage1Model ebayVorlage1)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        // JSONB wird direkt als Objekt an Supabase übergeben – kein Insert/Update mit JSON-String in Klammern,
        // wo der Server einen jsonb-String als Text annehmen könnte.
        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.EbayVorlage1Model, ebayVorlage1)
            .Update();
    }

    public async Task UpdateEbayVorlage2(BribeRio.SharedModels.Ebay.Vorlagen.EbayVorlage2Model ebayVorlage2)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.EbayVorlage2Model, ebayVorlage2)
            .Update();
    }

    /// <summary>
    /// Takes an untyped object and writes it to EbayVorlage3Model as it is.
    /// </summary>
    public async Task UpdateEbayVorlage3(object model_3)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.EbayVorlage3Model, model_3)
            .Update();
    }

    public async Task UpdateEmailConfig(EmailConfig emailConfig)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.EmailConfig, emailConfig)
            .Update();
    }

    /// <summary>
    /// Reads the full settings, changes only the customer group list and default in their
    /// AppConfig, then writes the AppConfig column; a missing AppConfig is replaced by a new one.
    /// </summary>
    public async Task UpdateKundengruppenAsync(List<string> katalog, string standard)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var einstellungen = await GetEinstellungenAsync(databaseSupabase.FirmenModel.Id)
            ?? throw new InvalidOperationException("Die Einstellungen der Firma ließen sich nicht lesen.");

        var appConfig = einstellungen.AppConfig ?? new AppConfig();
        // ToList stores a new list rather than the caller's; a null katalog stores null.
        appConfig.Kundengruppen = katalog?.ToList();
        appConfig.KundengruppeStandard = standard;

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.AppConfig, appConfig)
            .Update();
    }

    /// <summary>
    /// Computes the new community settings with CommunityKiRegeln.Anwenden from the stored settings
    /// and the optional switches, then saves them inside the AppConfig column.
    /// </summary>
    public async Task<BribeRio.SharedModels.Community.CommunityKiEinstellungen> UpdateCommunityKiAsync(
        bool? firmaErlaubt, Guid benutzer, bool? zustimmung)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var einstellungen = await GetEinstellungenAsync(databaseSupabase.FirmenModel.Id)
            ?? throw new InvalidOperationException("Die Einstellungen der Firma ließen sich nicht lesen.");

        var appConfig = einstellungen.AppConfig ?? new AppConfig();
        var neu = BribeRio.SharedModels.Community.CommunityKiRegeln.Anwenden(appConfig.CommunityKi, firmaErlaubt, benutzer, zustimmung);
        appConfig.CommunityKi = neu;

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.AppConfig, appConfig)
            .Update();

        // Returns the result of Kopie on the new settings rather than the instance now held by
        // appConfig.
        return neu.Kopie();
    }

    /// <summary>
    /// Speichert die gesamte AppConfig.
    /// </summary>
    public async Task UpdateAppConfigAsync(AppConfig appConfig)
    {
        // Always works on the current company and writes only the AppConfig column; the same six
        // rule helpers as in UpdateEinstellungenAsync run, with the community and own KI rules
        // called before the account chart and counter account rules.
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var firmaId = databaseSupabase.FirmenModel.Id;

        var gespeichert = await LeseGespeicherteAppConfigAsync(firmaId);

        SharedModels.Speicherorte.SpeicherorteFirma.VorDemAllgemeinenSpeichern(appConfig, gespeichert);
        KundengruppenRegeln.BehalteKatalog(appConfig, gespeichert);
        BribeRio.SharedModels.Community.CommunityKiRegeln.Behalte(appConfig, gespeichert);
        BribeRio.SharedModels.Ki.EigeneKiRegeln.Behalte(appConfig, gespeichert);
        KontenrahmenRegeln.BehalteBestaetigung(appConfig, gespeichert);
        BribeRio.SharedModels.Kontierung.GegenkontoZuordnungRegeln.BehalteNeuere(appConfig, gespeichert);

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == firmaId)
            .Set(x => x.AppConfig, appConfig)
            .Update();
        // As in UpdateEinstellungenAsync, the placeholder flag is cleared only after the write has
        // returned.
        if (appConfig != null)
        {
            appConfig.IstPlatzhalter = false;
        }
    }
    /// <summary>
    /// Applies storage locations to the stored AppConfig rather than to one passed in, and returns
    /// null without writing when the company has no stored AppConfig.
    /// </summary>
    public async Task<AppConfig?> UpdateSpeicherorteFirmaAsync(
        IReadOnlyDictionary<SharedModels.Speicherorte.SpeicherortArt, string> neu,
        string arbeitsplatz, string benutzer, bool nurLeereFuellen = false)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        var firmaId = databaseSupabase.FirmenModel.Id;
        var gespeichert = await LeseGespeicherteAppConfigAsync(firmaId);
        if (gespeichert == null)
        {
            return null;
        }

        // Writes only when Uebernehme returns true; either way the stored config is returned,
        // together with any changes Uebernehme made to it.
        if (SharedModels.Speicherorte.SpeicherorteFirma.Uebernehme(gespeichert, neu, arbeitsplatz, benutzer, DateTime.UtcNow, nurLeereFuellen))
        {
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == firmaId)
                .Set(x => x.AppConfig, gespeichert)
                .Update();
        }
        return gespeichert;
    }

    /// <summary>
    /// Sets only the StartseiteBlockVorgabe column on the current company's rows.
    /// </summary>
    public async Task UpdateStartseiteBlockVorgabeAsync(StartseitenBlockVorgabe startseiteBlockVorgabe)
    {
        await databaseSupabase.EnsureSessionValidAsync(false, default);

        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel.Id)
            .Set(x => x.StartseiteBlockVorgabe, startseiteBlockVorgabe)
            .Update();
    }



    /// <summary>
    /// Calls EnsureSessionValidAsync with its default arguments instead of false and default, and
    /// sets only the FreigabeWorkflowConfig column.
    /// </summary>
    public async Task UpdateFreigabeWorkflowConfigAsync(FreigabeWorkflowConfig freigabeWorkflowConfig)
    {
        await databaseSupabase.EnsureSessionValidAsync();
        await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
            .Set(x => x.FreigabeWorkflowConfig, freigabeWorkflowConfig)
            .Update();
    }
}
