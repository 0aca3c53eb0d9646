/*
 * Loads and stores the per-firm settings row (Firma_EinstellungenModel) through the shared
 * Supabase client, after an EnsureSessionValidAsync call in every method. Most methods filter by
 * the currently loaded firm's Id and change a single column of that row. The logo and
 * invoice-config methods look for an existing row first and insert a new one when none is found.
 * The plain Update methods only change a row that already exists; with no matching row, they write
 * nothing.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;
using BribeRio.SharedModels.CustomControlModel;
using BribeRio.SharedModels.Ebay.Vorlagen;
using Supabase.Postgrest;


namespace BribeRio.Database{
    public class EinstellungenRepositry : IEinstellungenRepository
    {
        private readonly DatabaseSupabase databaseSupabase;
        public EinstellungenRepositry(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Uses Get and the response's Model for the current firm, whereas the overload below
        /// filters by an explicit firm id and uses Single.
        /// </summary>
        public async Task<Firma_EinstellungenModel?> GetEinstellungenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Get();

            return response.Model;
        }

        public async Task<Firma_EinstellungenModel?> GetEinstellungenAsync(long firma_id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == firma_id)
                .Single();

            return response!;
        }

        /// <summary>
        /// No Where filter is added here; the Update call receives the whole model.
        /// </summary>
        public async Task UpdateEinstellungenAsync(Firma_EinstellungenModel einstellungen)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Update(einstellungen);
        }

        /// <summary>
        /// First reads at most one settings row for the current firm. Its result decides between
        /// updating only the Logos column and inserting a new row that carries just Firma_Id and
        /// Logos.
        /// </summary>
        public async Task<ObservableCollection<LogoItemModel>> SaveOrUpdateFieldLogo(ObservableCollection<LogoItemModel> logoItems)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firma_id = databaseSupabase.FirmenModel!.Id;

            var response = await databaseSupabase.Client
            .From<Firma_EinstellungenModel>()
            .Where(x => x.Firma_Id == firma_id)
            .Limit(1)
            .Get();

            var existing = response.Models.FirstOrDefault();
            if (existing != null)
            {
                var responseUpdate = await databaseSupabase.Client
               .From<Firma_EinstellungenModel>()
               .Where(x => x.Id == existing!.Id)
               .Set(x => x.Logos, logoItems)
               .Update();

                // If the update returns no row, the logos that were passed in are returned
                // instead.
                return responseUpdate.Models.FirstOrDefault()?.Logos ?? logoItems;
            } else
            {
                var insertModel = new Firma_EinstellungenModel
                {
                    Firma_Id = firma_id,
                    Logos = logoItems
                };

                var responseInsert = await databaseSupabase.Client
                    .From<Firma_EinstellungenModel>()
                    .Insert(insertModel);

                return responseInsert.Models.FirstOrDefault()?.Logos ?? logoItems;
            }
        }

        /// <summary>
        /// Selects only firma_id and Logos and parses the raw JSON response by hand instead of
        /// going through the model mapping. Every missing or unreadable case ends in an empty
        /// collection, never null.
        /// </summary>
        public async Task<ObservableCollection<LogoItemModel>> GetLogos()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Select("firma_id, Logos")
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Limit(1)
            .Get();

            var json = response?.Content;
            if (string.IsNullOrWhiteSpace(json))
            {
                // leere Collection statt null
                return new ObservableCollection<LogoItemModel>();
            }

            try
            {
                // The response is a JSON array of rows, and only the first row is used; for
                // example, [{"firma_id":5,"Logos":null}] yields an empty collection.
                var array = JArray.Parse(json);
                if (array.Count == 0)
                    return new ObservableCollection<LogoItemModel>();

                var obj = array[0] as JObject;
                if (obj == null)
                    return new ObservableCollection<LogoItemModel>();

                // Falls Spalte nicht vorhanden ist, wird der Property-Wert null zurückgegeben
                var token = obj["Logos"];
                if (token == null || token.Type == JTokenType.Null)
                    return new ObservableCollection<LogoItemModel>();

                // A null result from ToObject is also replaced with an empty collection on the
                // next line.
                var logos = token.ToObject<ObservableCollection<LogoItemModel>>();
                return logos ?? new ObservableCollection<LogoItemModel>();
            }
            catch
            {
                // sichere Fallback statt Exception weiterzureichen
                return new ObservableCollection<LogoItemModel>();
            }
        }

        /// <summary>
        /// Single gives either the current firm's row or null. An existing row is changed in memory
        /// and written back in full, filtered by its Id. Otherwise a new row holding only Firma_Id
        /// and RechnungConfig is inserted.
        /// </summary>
        public async Task<RechnungConfig> SaveOrUpdateFieldRechnungConfig(RechnungConfig cfg)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var existing = await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Limit(1)
                .Single();

            if (existing != null)
            {
                existing.RechnungConfig = cfg;
                await databaseSupabase.Client
                    .From<Firma_EinstellungenModel>()
                    .Where(x => x.Id == existing!.Id)
                    .Update(existing);
            }
            else
            {
                var insertModel = new Firma_EinstellungenModel
                {
                    Firma_Id = databaseSupabase.FirmenModel!.Id,
                    RechnungConfig = cfg
                };

                await databaseSupabase.Client
                    .From<Firma_EinstellungenModel>()
                    .Insert(insertModel);
            }

            // Returns the config that was passed in, not the value read back from the database.
            return cfg;
        }

        /// <summary>
        /// This and the following Update methods each set exactly one column on the current firm's
        /// row. They differ only in which column they set and the type of the value.
        /// </summary>
        public async Task UpdateEbayVorlage1(EbayVorlage1Model ebayVorlage1)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.EbayVorlage1Model, ebayVorlage1)
                .Update();
        }

        public async Task UpdateEbayVorlage2(EbayVorlage2Model ebayVorlage2)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.EbayVorlage2Model, ebayVorlage2)
                .Update();
        }

        /// <summary>
        /// Takes an untyped object, which is written into the EbayVorlage3Model column as is.
        /// </summary>
        public async Task UpdateEbayVorlage3(object model_3)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.EbayVorlage3Model, model_3)
                .Update();
        }

        public async Task UpdateEmailConfig(EmailConfig emailConfig)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.EmailConfig, emailConfig)
                .Update();
        }

        public async Task UpdateAppConfigAsync(AppConfig appConfig)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.AppConfig, appConfig)
                .Update();
        }

        public async Task UpdateFreigabeWorkflowConfigAsync(FreigabeWorkflowConfig freigabeWorkflowConfig)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.FreigabeWorkflowConfig, freigabeWorkflowConfig)
                .Update();
        }

        public async Task UpdateStartseiteBlockVorgabeAsync(StartseitenBlockVorgabe startseiteBlockVorgabe)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Firma_EinstellungenModel>()
                .Where(x => x.Firma_Id == databaseSupabase.FirmenModel!.Id)
                .Set(x => x.StartseiteBlockVorgabe, startseiteBlockVorgabe)
                .Update();
        }
    }
}
