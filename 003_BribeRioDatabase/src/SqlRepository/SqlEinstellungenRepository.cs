/*
 * Reads and writes the per-company settings row in Firma_Einstellungen, where settings objects are
 * stored next to JSON text columns. Reads take the newest row for the company and deserialize each
 * JSON column into its object property. Writes serialize those objects back into the JSON columns
 * before the generated UPDATE or INSERT runs. The general save and the AppConfig save first reread
 * the stored row and merge old and new AppConfig through shared rule classes, so values maintained
 * elsewhere survive an older client's save. The targeted updates create the row if needed via
 * EnsureRowAsync, change one property and then call UpdateSingleAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Community;
using BribeRio.SharedModels.Ebay.Vorlagen;
using BribeRio.SharedModels.Kontierung;
using BribeRio.SharedModels.Ki;
using BribeRio.SharedModels.Speicherorte;
using System.Data.Common;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Firma_Einstellungen – 1 Zeile pro Firma.
    /// </summary>
    public sealed class SqlEinstellungenRepository : IEinstellungenRepository
    {
        /// <summary>
        /// Called once per operation, so each public method works on its own connection and
        /// disposes it when done.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated on every call rather than cached, so the company can change between calls on
        /// the same repository instance.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only write paths read this, through GetCtx; GetEinstellungenAsync and GetLogos work
        /// without a user.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        private const string Tbl = "Firma_Einstellungen";

        /// <summary>
        /// Shared by all operations to generate the INSERT and UPDATE statements for
        /// Firma_Einstellungen from the model and the open connection.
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
        /// Builds the company/user context that every write passes to the generated commands. A
        /// null or empty Guid user id throws before any connection is opened; the company id itself
        /// is not checked here.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_id = _firmaIdProvider();
            var userId = _userIdProvider();
            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, userId.Value);
        }

        public Task<Firma_EinstellungenModel> GetEinstellungenAsync()
            => GetEinstellungenAsync(_firmaIdProvider());

        /// <summary>
        /// Returns null when the company has no row. The long id is narrowed to int for the
        /// parameter, matching the int used by GetByFirmaIdAsync.
        /// </summary>
        public async Task<Firma_EinstellungenModel> GetEinstellungenAsync(long firma_id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[Firma_Einstellungen]
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", (int)firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            // After plain column mapping the object properties are filled from their JSON columns;
            // a JSON column that is blank or fails to parse leaves its property as mapped.
            var e = SqlModelMapper.Map<Firma_EinstellungenModel>(r);
            HydrateJsonFields(e);
            return e;
        }

        public async Task UpdateEinstellungenAsync(Firma_EinstellungenModel einstellungen)
        {
            if (einstellungen == null) throw new ArgumentNullException(nameof(einstellungen));
            var ctx = GetCtx();

            // The company id from the context overrides whatever the caller put into the model, so
            // a save always targets the current company's row.
            SqlModelMapper.TrySet(einstellungen, "firma_id", ctx.firma_id);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // Direkt aus der DB lesen – verhindert dass gerade von
            // einem anderen Client gespeicherte Werte (z.B. Kunden-Numernkreis) mit der
            // Abweichungs-Regel als "Abweichung" erkannt werden.
            var existing0 = await GetByFirmaIdAsync(con, ctx.firma_id);

            // Pfade/Pflichtfelder niemals leer schreiben – sonst Fallback auf die Vorlage.
            SpeicherorteFirma.VorDemAllgemeinenSpeichern(einstellungen.AppConfig, existing0?.AppConfig);

            // Kataloge und Einstellungen aus AppConfig dürfen woanders (z.B. vom Kundenkatalog) gepflegt werden.
            // Regel steht im SharedModels (KundengruppenRegeln.cs).
            if (existing0 != null && einstellungen.AppConfig != null)
            {
                // These rule calls run only when both a stored row and an incoming AppConfig
                // exist; the calls below them also run with a null stored config.
                KundengruppenRegeln.BehalteKatalog(einstellungen.AppConfig, existing0.AppConfig);
                KontenrahmenRegeln.BehalteBestaetigung(einstellungen.AppConfig, existing0.AppConfig);
                GegenkontoZuordnungRegeln.BehalteNeuere(einstellungen.AppConfig, existing0.AppConfig);
            }

            // Community-KI-Einstellung ebenfalls nie von einem veralteten About-Dialog zurücksetzen lassen
            CommunityKiRegeln.Behalte(einstellungen.AppConfig, existing0?.AppConfig);

            // Eigene Schlüssel für externe KI-Anbieter: schickt ein älterer Client sie leer oder als
            // Platzhalter im AppConfig mit, DÜRFEN sie die DB-Werte nicht überschreiben.
            EigeneKiRegeln.Behalte(einstellungen.AppConfig, existing0?.AppConfig);

            // Runs after all merge rules, so the JSON columns contain the merged AppConfig, not
            // the raw incoming one.
            PersistJsonFields(einstellungen);

            // No stored row means an INSERT on the same connection; otherwise the stored row's id
            // is copied onto the incoming model and an UPDATE is issued.
            if (existing0 == null)
            {
                // INSERT (sollte eher selten sein; UNIQUE firma_id)
                var ins = await _builder.BuildInsertAsync<Firma_EinstellungenModel>(con, Tbl);
                await using var cmdIns = con.CreateCommand();
                cmdIns.CommandText = ins.Sql;
                ins.FillParams(cmdIns, einstellungen, ctx);

                // The scalar returned by the generated INSERT is taken as the new row id; a null
                // or non-numeric result makes Convert.ToInt32 return 0 or throw.
                var newIdObj = await cmdIns.ExecuteScalarAsync();
                var newId = Convert.ToInt32(newIdObj);
                // Both spellings are set, matching the Id/ID fallback used when the key is read
                // back later.
                SqlModelMapper.TrySet(einstellungen, "Id", newId);
                SqlModelMapper.TrySet(einstellungen, "ID", newId);
                // Clearing IstPlatzhalter on the caller's object marks the config as saved once
                // the statement has run.
                if (einstellungen.AppConfig != null) einstellungen.AppConfig.IstPlatzhalter = false;
                return;
            }

            // The key comes from the stored row, not from the caller's model, so a stale or
            // missing id in the incoming object cannot redirect the update.
            var idObj = SqlModelMapper.GetValue(existing0, "Id") ?? SqlModelMapper.GetValue(existing0, "ID");
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);
            if (id <= 0) throw new InvalidOperationException("Firma_EinstellungenModel hat keine Id/ID.");
            SqlModelMapper.TrySet(einstellungen, "Id", id);
            SqlModelMapper.TrySet(einstellungen, "ID", id);

            var upd = await _builder.BuildUpdateAsync<Firma_EinstellungenModel>(con, Tbl, idColumn: "id", firmaIdColumn: "firma_id");
            await using var cmdUpd = con.CreateCommand();
            cmdUpd.CommandText = upd.Sql;
            // The id is passed separately together with the context, so the generated UPDATE can
            // target the row by id and firma_id.
            upd.FillParams(cmdUpd, einstellungen, ctx, id);
            await cmdUpd.ExecuteNonQueryAsync();
            if (einstellungen.AppConfig != null) einstellungen.AppConfig.IstPlatzhalter = false;
        }

        // -------------------- Spezifische Field-Updates (Procedures) --------------------

        public async Task<ObservableCollection<LogoItemModel>> SaveOrUpdateFieldLogo(ObservableCollection<LogoItemModel> logoItems)
        {
            // A null argument is stored as an empty collection, so clearing the logos writes "[]"
            // instead of leaving the old JSON in place.
            logoItems ??= new ObservableCollection<LogoItemModel>();
            var ctx = GetCtx();

            var existing = await EnsureRowAsync(ctx);
            SqlModelMapper.TrySet(existing, "Logos", logoItems);

            // if model stores json-string too
            SqlModelMapper.TrySet(existing, "LogosJson", JsonSerializer.Serialize(logoItems));

            // UpdateSingleAsync serializes Logos into LogosJson again, so the value set just above
            // mainly covers a model that exposes only the JSON property.
            await UpdateSingleAsync(ctx, existing);
            return logoItems;
        }

        public async Task<ObservableCollection<LogoItemModel>> GetLogos()
        {
            // GetEinstellungenAsync has already tried to fill Logos from LogosJson, so the checks
            // below first take that object and only then fall back to parsing the JSON themselves.
            var existing = await GetEinstellungenAsync();
            if (existing == null) return new ObservableCollection<LogoItemModel>();

            var v = SqlModelMapper.GetValue(existing, "Logos");
            if (v is ObservableCollection<LogoItemModel> oc) return oc;
            // Any other enumerable of logos is copied into a new ObservableCollection, so the
            // caller always receives that collection type.
            if (v is IEnumerable<LogoItemModel> e) return new ObservableCollection<LogoItemModel>(e);

            var json = SqlModelMapper.GetString(existing, "LogosJson");
            if (string.IsNullOrWhiteSpace(json)) return new ObservableCollection<LogoItemModel>();
            try
            {
                // Unlike the hydration step, this parse ignores property-name case; unreadable
                // JSON yields an empty collection instead of an exception.
                var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<ObservableCollection<LogoItemModel>>(json, opt) ?? new ObservableCollection<LogoItemModel>();
            }
            catch { return new ObservableCollection<LogoItemModel>(); }
        }

        public async Task<RechnungConfig> SaveOrUpdateFieldRechnungConfig(RechnungConfig cfg)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            SqlModelMapper.TrySet(existing, "RechnungConfig", cfg);
            // A null cfg serializes to the text "null"; PersistJsonFields skips null objects, so
            // that text is what gets stored, and hydration later leaves RechnungConfig unset.
            SqlModelMapper.TrySet(existing, "RechnungConfigJson", JsonSerializer.Serialize(cfg));
            await UpdateSingleAsync(ctx, existing);
            return cfg;
        }

        public async Task UpdateEbayVorlage1(EbayVorlage1Model ebayVorlage1)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            SqlModelMapper.TrySet(existing, "EbayVorlage1Model", ebayVorlage1);
            SqlModelMapper.TrySet(existing, "EbayVorlage1Json", JsonSerializer.Serialize(ebayVorlage1));
            await UpdateSingleAsync(ctx, existing);
        }

        public async Task UpdateEbayVorlage2(EbayVorlage2Model ebayVorlage2)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            SqlModelMapper.TrySet(existing, "EbayVorlage2Model", ebayVorlage2);
            SqlModelMapper.TrySet(existing, "EbayVorlage2Json", JsonSerializer.Serialize(ebayVorlage2));
            await UpdateSingleAsync(ctx, existing);
        }

        /// <summary>
        /// Takes an untyped model; its JSON is written here and again by PersistJsonFields when the
        /// property holds a non-null value.
        /// </summary>
        public async Task UpdateEbayVorlage3(object model_3)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            SqlModelMapper.TrySet(existing, "EbayVorlage3Model", model_3);
            SqlModelMapper.TrySet(existing, "EbayVorlage3Json", JsonSerializer.Serialize(model_3));
            await UpdateSingleAsync(ctx, existing);
        }

        public async Task UpdateEmailConfig(EmailConfig emailConfig)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            SqlModelMapper.TrySet(existing, "EmailConfig", emailConfig);
            SqlModelMapper.TrySet(existing, "EmailConfigJson", JsonSerializer.Serialize(emailConfig));
            await UpdateSingleAsync(ctx, existing);
        }

        public async Task UpdateAppConfigAsync(AppConfig appConfig)
        {
            // A null argument becomes a default AppConfig, which still passes through the merge
            // rules below, so protected values come from the stored config.
            if (appConfig == null) appConfig = new AppConfig();
            var ctx = GetCtx();
            // Aktuellen Stand direkt aus der DB lesen – sonst fehlen Abweichungen anderer Clients
            // (z.B. Kundennummernkreis aus dem Kundenkatalog) im Abgleich und die Regel
            // BehalteNeuere wirkt nicht.
            var (existing0, gespeichert) = await HoleZeileMitGespeicherterKonfigAsync(ctx);

            // Pfade/Pflichtfelder niemals leer schreiben – sonst Fallback auf die Vorlage.
            SpeicherorteFirma.VorDemAllgemeinenSpeichern(appConfig, gespeichert);

            // Externe Schlüssel ebenso wenig wie Kataloge und Einstellungen zurückholen lassen
            KundengruppenRegeln.BehalteKatalog(appConfig, existing0.AppConfig);
            // These rules compare against the row's AppConfig, while the two calls below compare
            // against the freshly read config; both are the same object unless the row was just
            // created.
            CommunityKiRegeln.Behalte(appConfig, existing0.AppConfig);
            EigeneKiRegeln.Behalte(appConfig, existing0.AppConfig);
            // Kontenrahmen-Bestätigung und GKZ-Zuordnungen nie von einem älteren Client rückwirkend senden lassen
            KontenrahmenRegeln.BehalteBestaetigung(appConfig, gespeichert);
            GegenkontoZuordnungRegeln.BehalteNeuere(appConfig, gespeichert);

            // The whole AppConfig replaces the stored one; only the values restored by the rules
            // above are taken from the database.
            SqlModelMapper.TrySet(existing0, "AppConfig", appConfig);
            SqlModelMapper.TrySet(existing0, "AppConfigJson", JsonSerializer.Serialize(appConfig));
            await UpdateSingleAsync(ctx, existing0);
            appConfig.IstPlatzhalter = false;
        }

        // ------- Gezielte Updates je Kategorie

        /// <summary>Kundengruppen schreiben, ohne sonstige AppConfig-Felder anzufassen.</summary>
        public async Task UpdateKundengruppenAsync(List<string> katalog, string standard)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            // Only the two customer-group fields change; every other AppConfig field is written
            // back exactly as read from the row. A null katalog stores null, while a list is
            // copied with ToList, so later changes to the caller's list do not reach the saved
            // config.
            var cfg = existing.AppConfig ?? new AppConfig();
            cfg.Kundengruppen = katalog?.ToList();
            cfg.KundengruppeStandard = standard;

            // Model hält AppConfig als Objekt – Zuweisung über Mapper, Persistieren über JSON-Sicherung.
            SqlModelMapper.TrySet(existing, "AppConfig", cfg);
            SqlModelMapper.TrySet(existing, "AppConfigJson", JsonSerializer.Serialize(cfg));
            await UpdateSingleAsync(ctx, existing);
        }

        /// <summary>
        /// KI-Zusammenarbeit mit der Community schreiben – Regel liegt im SharedModels
        /// (CommunityKiRegeln.Anwenden). Gibt die neue Einstellung zurück, damit der
        /// About-Dialog den Stand bestätigen kann.
        /// </summary>
        public async Task<CommunityKiEinstellungen> UpdateCommunityKiAsync(bool? firmaErlaubt, Guid benutzer, bool? zustimmung)
        {
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            var cfg = existing.AppConfig ?? new AppConfig();
            // The rule computes the new community setting from the stored one and the three
            // optional inputs; the result is stored in cfg and saved with the full AppConfig.
            var neu = CommunityKiRegeln.Anwenden(cfg.CommunityKi, firmaErlaubt, benutzer, zustimmung);
            cfg.CommunityKi = neu;
            SqlModelMapper.TrySet(existing, "AppConfig", cfg);
            SqlModelMapper.TrySet(existing, "AppConfigJson", JsonSerializer.Serialize(cfg));
            await UpdateSingleAsync(ctx, existing);
            // A copy is returned, so the caller does not receive the instance now held by the
            // stored config.
            return neu.Kopie();
        }

        /// <summary>
        /// Firmenweite Standard-Speicherorte in die Konfiguration übernehmen – Regeln
        /// liegen im SharedModels. Gespeichert wird nur, wenn sich etwas geändert hat.
        /// </summary>
        public async Task<AppConfig> UpdateSpeicherorteFirmaAsync(IReadOnlyDictionary<SpeicherortArt, string> neu, string arbeitsplatz, string benutzer, bool nurLeereFuellen = false)
        {
            var ctx = GetCtx();
            var (existing, gespeichert) = await HoleZeileMitGespeicherterKonfigAsync(ctx);
            // On a newly created row there is no stored config, so the new row's AppConfig, or an
            // empty one, is used.
            var cfg = gespeichert ?? existing.AppConfig ?? new AppConfig();
            // Uebernehme reports whether anything changed; only then is the row written, otherwise
            // the database is not touched. The config is returned either way.
            if (SpeicherorteFirma.Uebernehme(cfg, neu, arbeitsplatz, benutzer, DateTime.UtcNow, nurLeereFuellen))
            {
                SqlModelMapper.TrySet(existing, "AppConfig", cfg);
                SqlModelMapper.TrySet(existing, "AppConfigJson", JsonSerializer.Serialize(cfg));
                await UpdateSingleAsync(ctx, existing);
            }
            return cfg;
        }

        /// <summary>
        /// Firma-Zeile plus frisch aus der Datenbank gelesenes AppConfig
        /// (null, wenn die Zeile erst angelegt wurde).
        /// </summary>
        private async Task<(Firma_EinstellungenModel FirmaZeile, AppConfig Gespeichert)> HoleZeileMitGespeicherterKonfigAsync(SqlAutoCommandBuilder.SqlRepoContext ctx)
        {
            // The read connection is closed before EnsureRowAsync runs, which opens its own
            // connection to read the row again and insert it if still absent.
            await using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                var frisch = await GetByFirmaIdAsync(con, ctx.firma_id);
                if (frisch != null) return (frisch, frisch.AppConfig);
            }
            var leer = await EnsureRowAsync(ctx);
            return (leer, null);
        }

        /// <summary>StartseitenBlockVorgabe – pro Firma punktuell aktualisieren.</summary>
        public async Task UpdateStartseiteBlockVorgabeAsync(StartseitenBlockVorgabe startseiteBlockVorgabe)
        {
            // A null argument becomes a default instance, so this field is never written as null.
            if (startseiteBlockVorgabe == null) startseiteBlockVorgabe = new StartseitenBlockVorgabe();
            var ctx = GetCtx();
            var existing = await EnsureRowAsync(ctx);
            // Only the object property is set here; PersistJsonFields and HydrateJsonFields have
            // no step for this property.
            SqlModelMapper.TrySet(existing, "StartseiteBlockVorgabe", startseiteBlockVorgabe);
            await UpdateSingleAsync(ctx, existing);
        }

        // -------------------------- Helpers --------------------------

        private async Task<Firma_EinstellungenModel> GetByFirmaIdAsync(SqlConnection con, int firma_id)
        {
            // Runs on the caller's already-open connection and does not dispose it. With several
            // rows for one company, the highest Id wins.
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[Firma_Einstellungen]
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            var e = SqlModelMapper.Map<Firma_EinstellungenModel>(r);
            HydrateJsonFields(e);
            return e;
        }

        /// <summary>
        /// Returns the existing row if there is one; otherwise it inserts a new row that holds only
        /// the company id and timestamps. In that case the returned model has no settings objects
        /// filled in.
        /// </summary>
        private async Task<Firma_EinstellungenModel> EnsureRowAsync(SqlAutoCommandBuilder.SqlRepoContext ctx)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            var existing = await GetByFirmaIdAsync(con, ctx.firma_id);
            if (existing != null) return existing;

            var m = new Firma_EinstellungenModel();
            // Timestamps are set both by column name through the mapper and through the typed
            // properties, so either mapping path carries a current UTC value into the INSERT.
            SqlModelMapper.TrySet(m, "firma_id", ctx.firma_id);
            SqlModelMapper.TrySet(m, "created_at", DateTime.UtcNow);
            SqlModelMapper.TrySet(m, "updated_at", DateTime.UtcNow);
            m.Created_At = DateTime.UtcNow;
            m.Updated_At = DateTime.UtcNow;

            var ins = await _builder.BuildInsertAsync<Firma_EinstellungenModel>(con, Tbl);

            await using var cmd = con.CreateCommand();
            cmd.CommandText = ins.Sql;
            ins.FillParams(cmd, m, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            // As in the insert path of UpdateEinstellungenAsync, the scalar result is taken as the
            // new key and stored under both Id spellings.
            var newId = Convert.ToInt32(newIdObj);

            SqlModelMapper.TrySet(m, "Id", newId);
            SqlModelMapper.TrySet(m, "ID", newId);

            return m;
        }

        private async Task UpdateSingleAsync(SqlAutoCommandBuilder.SqlRepoContext ctx, Firma_EinstellungenModel model)
        {
            // Serializing first means any object property changed by the caller reaches its JSON
            // column in this update.
            PersistJsonFields(model);

            // DateTime's default is year 1, which is before the 1753 cutoff, so a row mapped
            // without timestamps gets the current UTC time in both fields.
            if (model.Updated_At == default || model.Updated_At < new DateTime(1753, 1, 1)) model.Updated_At = DateTime.UtcNow;
            if (model.Created_At == default || model.Created_At < new DateTime(1753, 1, 1)) model.Created_At = DateTime.UtcNow;

            var idObj = SqlModelMapper.GetValue(model, "Id") ?? SqlModelMapper.GetValue(model, "ID");
            var id = idObj == null ? 0 : Convert.ToInt32(idObj);
            // A model without a positive key cannot be updated; rows from GetByFirmaIdAsync or
            // EnsureRowAsync carry one.
            if (id <= 0) throw new InvalidOperationException("Firma_EinstellungenModel hat keine Id/ID.");

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var upd = await _builder.BuildUpdateAsync<Firma_EinstellungenModel>(con, Tbl, idColumn: "id", firmaIdColumn: "firma_id");

            await using var cmd = con.CreateCommand();
            cmd.CommandText = upd.Sql;
            upd.FillParams(cmd, model, ctx, id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Null objects are skipped, so their JSON columns keep whatever text they already hold
        /// instead of becoming "null".
        /// </summary>
        private static void PersistJsonFields(Firma_EinstellungenModel m)
        {
            var logos = SqlModelMapper.GetValue(m, "Logos");
            if (logos != null) SqlModelMapper.TrySet(m, "LogosJson", JsonSerializer.Serialize(logos));

            var rc = SqlModelMapper.GetValue(m, "RechnungConfig");
            if (rc != null) SqlModelMapper.TrySet(m, "RechnungConfigJson", JsonSerializer.Serialize(rc));

            var e1 = SqlModelMapper.GetValue(m, "EbayVorlage1Model");
            if (e1 != null) SqlModelMapper.TrySet(m, "EbayVorlage1Json", JsonSerializer.Serialize(e1));

            var e2 = SqlModelMapper.GetValue(m, "EbayVorlage2Model");
            if (e2 != null) SqlModelMapper.TrySet(m, "EbayVorlage2Json", JsonSerializer.Serialize(e2));

            var e3 = SqlModelMapper.GetValue(m, "EbayVorlage3Model");
            if (e3 != null) SqlModelMapper.TrySet(m, "EbayVorlage3Json", JsonSerializer.Serialize(e3));

            var em = SqlModelMapper.GetValue(m, "EmailConfig");
            if (em != null) SqlModelMapper.TrySet(m, "EmailConfigJson", JsonSerializer.Serialize(em));

            var app = SqlModelMapper.GetValue(m, "AppConfig");
            if (app != null) SqlModelMapper.TrySet(m, "AppConfigJson", JsonSerializer.Serialize(app));
        }

        /// <summary>
        /// Reverses PersistJsonFields for the listed pairs. Each pair is handled on its own, so one
        /// malformed column does not stop the others from loading.
        /// </summary>
        private static void HydrateJsonFields(Firma_EinstellungenModel m)
        {
            TryHydrate<ObservableCollection<LogoItemModel>>(m, "LogosJson", "Logos");
            TryHydrate<RechnungConfig>(m, "RechnungConfigJson", "RechnungConfig");
            TryHydrate<EbayVorlage1Model>(m, "EbayVorlage1Json", "EbayVorlage1Model");
            TryHydrate<EbayVorlage2Model>(m, "EbayVorlage2Json", "EbayVorlage2Model");
            TryHydrate<EmailConfig>(m, "EmailConfigJson", "EmailConfig");
            TryHydrate<AppConfig>(m, "AppConfigJson", "AppConfig");
        }

        /// <summary>
        /// Uses default serializer options, so JSON property names must match case. Blank text, a
        /// parse error or a null result all leave the target property as it was.
        /// </summary>
        private static void TryHydrate<T>(Firma_EinstellungenModel m, string jsonProp, string targetProp)
        {
            var json = SqlModelMapper.GetString(m, jsonProp);
            if (string.IsNullOrWhiteSpace(json)) return;
            try
            {
                var obj = JsonSerializer.Deserialize<T>(json);
                if (obj != null) SqlModelMapper.TrySet(m, targetProp, obj);
            }
            catch { /* ignore */ }
        }


        public async Task UpdateFreigabeWorkflowConfigAsync(FreigabeWorkflowConfig freigabeWorkflowConfig)
        {
            if (freigabeWorkflowConfig == null) freigabeWorkflowConfig = new FreigabeWorkflowConfig();

            var ctx = GetCtx();
            var einst = await EnsureRowAsync(ctx);

            // Like the start page setting, null input is replaced by a default instance, and the
            // object and its JSON text are both set before the update.
            SqlModelMapper.TrySet(einst, nameof(Firma_EinstellungenModel.FreigabeWorkflowConfig), freigabeWorkflowConfig);
            SqlModelMapper.TrySet(einst, "FreigabeWorkflowConfigJson", JsonSerializer.Serialize(freigabeWorkflowConfig));

            await UpdateSingleAsync(ctx, einst);
        }
    }
}
