/*
 * Keeps one settings row per firma in the Firma_Einstellungen table, with several configuration
 * objects held both as typed properties and as JSON text columns. Reads pick the highest-Id row
 * for the firma and rebuild the typed properties from their JSON. Writes first resolve firma and
 * user through GetCtx, which throws when no user is set. Each single-field setter calls
 * EnsureRowAsync to load or create the row, sets the object and its JSON, and then calls
 * UpdateSingleAsync, which serializes again, corrects timestamps and updates the whole row by Id
 * and firma_id.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ebay.Vorlagen;

namespace BribeRio.Database.SqlRepository
{
    public sealed class SqlEinstellungenRepository : IEinstellungenRepository
    {
        /// <summary>
        /// Called anew for each operation, so every read or write opens and disposes its own
        /// connection.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked on every call rather than once in the constructor, so a firma or user set after
        /// login is picked up.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        private const string Tbl = "Firma_Einstellungen";
        /// <summary>
        /// One builder instance, shared by every insert and update this repository issues.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlEinstellungenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Bundles the current firma and user for the command builder; only the writes call it, so
        /// reads work without a logged-in user. A null or Guid.Empty user id throws, but the firma
        /// id is passed on unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_id = _firmaIdProvider();
            var uid = _userIdProvider();

            if (!uid.HasValue || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, uid.Value);
        }

        // ---------------------------------------------------------
        // INTERFACE
        // ---------------------------------------------------------

        public Task<Firma_EinstellungenModel?> GetEinstellungenAsync()
            => GetEinstellungenAsync(_firmaIdProvider());

        /// <summary>
        /// Returns null when the firma has no row; with several rows, ORDER BY Id DESC makes the
        /// highest Id win. The same query appears in GetByFirmaIdAsync, which reuses an already
        /// open connection.
        /// </summary>
        public async Task<Firma_EinstellungenModel?> GetEinstellungenAsync(long firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[Firma_Einstellungen]
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            // The long argument is narrowed to int for the parameter.
            cmd.Parameters.AddWithValue("@firma_id", (int)firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                return null;

            var res = SqlModelMapper.Map<Firma_EinstellungenModel>(r);

            // The mapper fills the JSON text columns; this step turns them into the typed objects
            // the callers use.
            HydrateJsonFields(res);

            return res;
        }

        /// <summary>
        /// Whole-model upsert. The caller's firma_id is replaced with the context's, so the row is
        /// always written under the current firma. Any Id the caller sets is replaced with the
        /// existing row's Id, or with the newly inserted Id.
        /// </summary>
        public async Task UpdateEinstellungenAsync(Firma_EinstellungenModel einstellungen)
        {
            if (einstellungen == null) throw new ArgumentNullException(nameof(einstellungen));

            var ctx = GetCtx();

            SqlModelMapper.TrySet(einstellungen, "firma_id", ctx.firma_id);

            // Runs before the insert or update so the JSON columns match the typed objects being
            // written.
            PersistJsonFields(einstellungen);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var existing = await GetByFirmaIdAsync(con, ctx.firma_id);

            if (existing == null)
            {
                var ins = await _builder.BuildInsertAsync<Firma_EinstellungenModel>(con, Tbl);

                await using var cmdIns = con.CreateCommand();
                cmdIns.CommandText = ins.Sql;
                ins.FillParams(cmdIns, einstellungen, ctx);

                // The insert's scalar result is taken as the new key and written into both the Id
                // and ID casings, so the caller's model carries its key afterwards.
                var newId = Convert.ToInt32(await cmdIns.ExecuteScalarAsync());
                SqlModelMapper.TrySet(einstellungen, "Id", newId);
                SqlModelMapper.TrySet(einstellungen, "ID", newId);
            }
            else
            {
                // The key is looked up under both casings; a missing or non-positive value stops
                // the update rather than running it with Id 0.
                var idObj = SqlModelMapper.GetValue(existing, "Id") ?? SqlModelMapper.GetValue(existing, "ID");
                var id = idObj == null ? 0 : Convert.ToInt32(idObj);

                if (id <= 0)
                    throw new InvalidOperationException("Firma_EinstellungenModel hat keine Id/ID.");

                SqlModelMapper.TrySet(einstellungen, "Id", id);
                SqlModelMapper.TrySet(einstellungen, "ID", id);

                // Updates by primary key and firma together, so the statement cannot touch another
                // firma's row even if the Id were wrong.
                var upd = await _builder.BuildUpdateAsync<Firma_EinstellungenModel>(
                    con: con,
                    tableName: Tbl,
                    pkLocalProp: "id",
                    tenantLocalProp: "firma_id");

                await using var cmdUpd = con.CreateCommand();
                cmdUpd.CommandText = upd.Sql;
                upd.FillParams(cmdUpd, einstellungen, ctx, id);

                await cmdUpd.ExecuteNonQueryAsync();
            }
        }

        // --- Einzel-Methoden (alle als Upsert in DIESE Einstellungszeile) ---

        public async Task<ObservableCollection<LogoItemModel>?> SaveOrUpdateFieldLogo(
    ObservableCollection<LogoItemModel> logoItems)
        {
            // A null argument becomes an empty collection, so passing null clears the stored logos
            // and writes "[]" instead of leaving the old list.
            if (logoItems is null)
                logoItems = new ObservableCollection<LogoItemModel>();

            var ctx = GetCtx();

            // Zeile sicherstellen + laden
            var einst = await EnsureRowAsync(ctx);

            // In Property UND JSON-Spalte setzen
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.Logos), logoItems);
            // Setting the JSON here is redundant with PersistJsonFields inside UpdateSingleAsync,
            // which serializes the same non-null collection again.
            SqlModelMapper.TrySet(
                einst,
                nameof(Firma_EinstellungenModel.LogosJson),
                JsonSerializer.Serialize(logoItems));

            // The model loaded by EnsureRowAsync still holds every other stored setting, so the
            // full-row update rewrites them unchanged and only the logos differ.
            await UpdateSingleAsync(ctx, einst);

            return logoItems;
        }

        /// <summary>
        /// Never returns null: a missing row, empty JSON or unreadable JSON all yield an empty
        /// collection.
        /// </summary>
        public async Task<ObservableCollection<LogoItemModel>> GetLogos()
        {
            var einst = await GetEinstellungenAsync();
            if (einst is null)
                return new ObservableCollection<LogoItemModel>();

            // The Logos property is normally already hydrated by GetEinstellungenAsync; the JSON
            // fallback below covers the case where it was not filled.
            var raw = SqlModelMapper.GetValue(einst, nameof(Firma_EinstellungenModel.Logos));

            // Falls schon in Property:
            if (raw is ObservableCollection<LogoItemModel> ok)
                return ok;

            // Any other sequence of logos is copied into a new ObservableCollection, so callers
            // always get that type.
            if (raw is System.Collections.Generic.IEnumerable<LogoItemModel> seq)
                return new ObservableCollection<LogoItemModel>(seq);

            // sonst aus JSON
            var json = SqlModelMapper.GetString(einst, nameof(Firma_EinstellungenModel.LogosJson));
            if (string.IsNullOrWhiteSpace(json))
                return new ObservableCollection<LogoItemModel>();

            try
            {
                // Case-insensitive matching here differs from TryHydrate, which uses the default
                // case-sensitive options; JSON whose property casing does not match may load here
                // but not there.
                var opts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var items = JsonSerializer.Deserialize<ObservableCollection<LogoItemModel>>(json, opts);
                return items ?? new ObservableCollection<LogoItemModel>();
            }
            catch
            {
                return new ObservableCollection<LogoItemModel>();
            }
        }


        /// <summary>
        /// Does not check cfg for null; a null value serializes to the JSON text "null", which
        /// TryHydrate later skips, so the typed property is not set from it.
        /// </summary>
        public async Task<RechnungConfig> SaveOrUpdateFieldRechnungConfig(RechnungConfig cfg)
        {
            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.RechnungConfig), cfg);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.RechnungConfigJson), JsonSerializer.Serialize(cfg));

            await UpdateSingleAsync(ctx, einst);
            return cfg;
        }

        /// <summary>
        /// Same load-set-update sequence as the logo setter, applied to the first eBay template and
        /// its JSON column.
        /// </summary>
        public async Task UpdateEbayVorlage1(EbayVorlage1Model ebayVorlage1)
        {
            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EbayVorlage1Model), ebayVorlage1);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EbayVorlage1Json), JsonSerializer.Serialize(ebayVorlage1));

            await UpdateSingleAsync(ctx, einst);
        }

        public async Task UpdateEbayVorlage2(EbayVorlage2Model ebayVorlage2)
        {
            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EbayVorlage2Model), ebayVorlage2);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EbayVorlage2Json), JsonSerializer.Serialize(ebayVorlage2));

            await UpdateSingleAsync(ctx, einst);
        }

        /// <summary>
        /// Takes object, so the JSON reflects the runtime type that was passed in, while
        /// HydrateJsonFields later reads it back as EbayVorlage3Model; fields that model lacks are
        /// dropped on read.
        /// </summary>
        public async Task UpdateEbayVorlage3(object model_3)
        {
            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EbayVorlage3Model), model_3);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EbayVorlage3Json), JsonSerializer.Serialize(model_3));

            await UpdateSingleAsync(ctx, einst);
        }

        /// <summary>
        /// No null substitution here, unlike the AppConfig and workflow setters below.
        /// </summary>
        public async Task UpdateEmailConfig(EmailConfig emailConfig)
        {
            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EmailConfig), emailConfig);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.EmailConfigJson), JsonSerializer.Serialize(emailConfig));

            await UpdateSingleAsync(ctx, einst);
        }

        public async Task UpdateAppConfigAsync(AppConfig appConfig)
        {
            // A null argument is replaced with a default AppConfig, so the stored JSON becomes
            // that object's defaults rather than being left as it was.
            if (appConfig == null) appConfig = new AppConfig();

            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.AppConfig), appConfig);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.AppConfigJson), JsonSerializer.Serialize(appConfig));

            await UpdateSingleAsync(ctx, einst);
        }

        public async Task UpdateFreigabeWorkflowConfigAsync(FreigabeWorkflowConfig freigabeWorkflowConfig)
        {
            // Same null-to-default rule as UpdateAppConfigAsync.
            if (freigabeWorkflowConfig == null) freigabeWorkflowConfig = new FreigabeWorkflowConfig();

            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.FreigabeWorkflowConfig), freigabeWorkflowConfig);
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.FreigabeWorkflowConfigJson), JsonSerializer.Serialize(freigabeWorkflowConfig));

            await UpdateSingleAsync(ctx, einst);
        }

        /// <summary>
        /// No JSON column is set here, and PersistJsonFields and HydrateJsonFields do not handle
        /// this property, so what reaches the row depends on how the update builder maps the
        /// property itself.
        /// </summary>
        public async Task UpdateStartseiteBlockVorgabeAsync(StartseitenBlockVorgabe startseiteBlockVorgabe)
        {
            if (startseiteBlockVorgabe == null) startseiteBlockVorgabe = new StartseitenBlockVorgabe();

            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.StartseiteBlockVorgabe), startseiteBlockVorgabe);

            await UpdateSingleAsync(ctx, einst);
        }

        // ---------------------------------------------------------
        // INTERNE BAUSTEINE
        // ---------------------------------------------------------

        private async Task<Firma_EinstellungenModel?> GetByFirmaIdAsync(SqlConnection con, int firma_id)
        {
            // Uses the caller's open connection, which lets UpdateEinstellungenAsync check for a
            // row and then insert or update over one connection.
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[Firma_Einstellungen]
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                return null;

            var res = SqlModelMapper.Map<Firma_EinstellungenModel>(r);
            HydrateJsonFields(res);
            return res;
        }

        /// <summary>
        /// Returns the existing hydrated row or inserts a fresh one; either way the model has a
        /// positive Id, which UpdateSingleAsync requires. It opens its own connection, so a setter
        /// uses two connections in sequence: one here, one for the update.
        /// </summary>
        private async Task<Firma_EinstellungenModel> EnsureRowAsync(SqlAutoCommandBuilder.SqlRepoContext ctx)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var existing = await GetByFirmaIdAsync(con, ctx.firma_id);
            if (existing != null) return existing;

            var model = new Firma_EinstellungenModel();

            // Timestamps are set by name through the mapper and also through the typed properties,
            // so they are filled whichever casing the builder reads.
            SqlModelMapper.TrySet(model, "firma_id", ctx.firma_id);
            SqlModelMapper.TrySet(model, "created_at", DateTime.UtcNow);
            SqlModelMapper.TrySet(model, "updated_at", DateTime.UtcNow);

            model.Created_At = DateTime.UtcNow;
            model.Updated_At = DateTime.UtcNow;

            var ins = await _builder.BuildInsertAsync<Firma_EinstellungenModel>(con, Tbl);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = ins.Sql;
            ins.FillParams(cmd, model, ctx);

            // Both key casings are set because UpdateSingleAsync reads Id first and then ID.
            var newId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            SqlModelMapper.TrySet(model, "Id", newId);
            SqlModelMapper.TrySet(model, "ID", newId);

            return model;
        }

        /// <summary>
        /// Expects a model that already has a key, in practice one from EnsureRowAsync. It
        /// serializes the JSON columns, fixes the timestamps, and then updates by Id and firma_id.
        /// </summary>
        private async Task UpdateSingleAsync(SqlAutoCommandBuilder.SqlRepoContext ctx, Firma_EinstellungenModel model)
        {
            PersistJsonFields(model);

            // SQL Server's datetime type cannot store dates before 1753-01-01. default(DateTime)
            // is 0001-01-01, which would fail on write, so such a value, or any earlier date, is
            // replaced with the current UTC time.
            if (model.Updated_At == default(DateTime) || model.Updated_At < new DateTime(1753, 1, 1))
                model.Updated_At = DateTime.UtcNow;

            // Same range guard for Created_At. A row read back normally has a valid date, so this
            // only affects models whose value was never set.
            if (model.Created_At == default(DateTime) || model.Created_At < new DateTime(1753, 1, 1))
                model.Created_At = DateTime.UtcNow;

            var idObj = SqlModelMapper.GetValue(model, "Id") ?? SqlModelMapper.GetValue(model, "ID");
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);
            // Stops before opening a connection when the model has no usable key.
            if (id <= 0) throw new InvalidOperationException("Firma_EinstellungenModel hat keine Id/ID.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var upd = await _builder.BuildUpdateAsync<Firma_EinstellungenModel>(
                con: con,
                tableName: Tbl,
                pkLocalProp: "id",
                tenantLocalProp: "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = upd.Sql;
            upd.FillParams(cmd, model, ctx, id);

            await cmd.ExecuteNonQueryAsync();
        }

        // ---------------------------------------------------------
        // JSON PERSIST / HYDRATE
        // ---------------------------------------------------------

        private static void PersistJsonFields(Firma_EinstellungenModel m)
        {
            // Logos
            var logos = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.Logos));
            // Each object is serialized only when non-null. A null object leaves its existing JSON
            // column as it was, so nulling a property in memory does not clear it in the database.
            if (logos != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.LogosJson), JsonSerializer.Serialize(logos));

            // RechnungConfig
            var rc = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.RechnungConfig));
            if (rc != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.RechnungConfigJson), JsonSerializer.Serialize(rc));

            // Ebay
            var e1 = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.EbayVorlage1Model));
            if (e1 != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.EbayVorlage1Json), JsonSerializer.Serialize(e1));

            // Same null-skip rule for the second eBay template.
            var e2 = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.EbayVorlage2Model));
            if (e2 != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.EbayVorlage2Json), JsonSerializer.Serialize(e2));

            // Serialized from whatever object the property holds, which may be the plain object
            // passed to UpdateEbayVorlage3.
            var e3 = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.EbayVorlage3Model));
            if (e3 != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.EbayVorlage3Json), JsonSerializer.Serialize(e3));

            // Email
            var em = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.EmailConfig));
            // Same null-skip rule for the email configuration.
            if (em != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.EmailConfigJson), JsonSerializer.Serialize(em));

            // AppConfig + FreigabeWorkflow
            var ac = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.AppConfig));
            if (ac != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.AppConfigJson), JsonSerializer.Serialize(ac));

            // Same null-skip rule for the approval-workflow configuration; StartseiteBlockVorgabe
            // has no entry in this method.
            var fw = SqlModelMapper.GetValue(m, nameof(Firma_EinstellungenModel.FreigabeWorkflowConfig));
            if (fw != null)
                SqlModelMapper.TrySet(m, nameof(Firma_EinstellungenModel.FreigabeWorkflowConfigJson), JsonSerializer.Serialize(fw));
        }

        /// <summary>
        /// Mirrors PersistJsonFields for the same eight JSON columns, each read into its concrete
        /// type. A failure in one column does not stop the others, because each TryHydrate catches
        /// its own errors.
        /// </summary>
        private static void HydrateJsonFields(Firma_EinstellungenModel m)
        {
            TryHydrate<ObservableCollection<LogoItemModel>>(m, nameof(Firma_EinstellungenModel.LogosJson), nameof(Firma_EinstellungenModel.Logos));
            TryHydrate<RechnungConfig>(m, nameof(Firma_EinstellungenModel.RechnungConfigJson), nameof(Firma_EinstellungenModel.RechnungConfig));
            TryHydrate<EbayVorlage1Model>(m, nameof(Firma_EinstellungenModel.EbayVorlage1Json), nameof(Firma_EinstellungenModel.EbayVorlage1Model));
            TryHydrate<EbayVorlage2Model>(m, nameof(Firma_EinstellungenModel.EbayVorlage2Json), nameof(Firma_EinstellungenModel.EbayVorlage2Model));
            TryHydrate<EbayVorlage3Model>(m, nameof(Firma_EinstellungenModel.EbayVorlage3Json), nameof(Firma_EinstellungenModel.EbayVorlage3Model));
            TryHydrate<EmailConfig>(m, nameof(Firma_EinstellungenModel.EmailConfigJson), nameof(Firma_EinstellungenModel.EmailConfig));
            TryHydrate<AppConfig>(m, nameof(Firma_EinstellungenModel.AppConfigJson), nameof(Firma_EinstellungenModel.AppConfig));
            TryHydrate<FreigabeWorkflowConfig>(m, nameof(Firma_EinstellungenModel.FreigabeWorkflowConfigJson), nameof(Firma_EinstellungenModel.FreigabeWorkflowConfig));
        }

        /// <summary>
        /// Leaves the target property as the mapper set it when the JSON is empty or whitespace,
        /// deserializes to null (for example the text "null"), or cannot be parsed.
        /// </summary>
        private static void TryHydrate<T>(Firma_EinstellungenModel m, string jsonProp, string targetProp)
        {
            var json = SqlModelMapper.GetString(m, jsonProp);
            if (string.IsNullOrWhiteSpace(json)) return;

            try
            {
                // Uses the default serializer options, so property names must match in case.
                var obj = JsonSerializer.Deserialize<T>(json);
                if (obj != null)
                    SqlModelMapper.TrySet(m, targetProp, obj);
            }
            catch
            {
                // Robust: Fehlerhafte JSON nicht crashen lassen.
            }
        }
    }
}
