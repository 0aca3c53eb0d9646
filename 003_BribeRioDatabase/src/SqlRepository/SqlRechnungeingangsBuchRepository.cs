/*
 * Stores and reads incoming-invoice rows (eingangbuch) together with their line items, expense
 * categories, EurKonto accounts, payment receipts and an approval log in SQL Server. Most queries
 * filter on a firma id taken from the injected provider. Nearly every database method opens its
 * own connection from the factory and resolves firma and user through GetCtx. Inserts and updates
 * go through plans from the shared SqlAutoCommandBuilder: FillParams binds the model, the command
 * runs, and the new key is written back with SqlModelMapper.TrySet. Reads run hand-written
 * parameterized SQL and map each row with SqlModelMapper.Map. Every add, update and delete of a
 * payment receipt is followed by a call to the optional ledger mirror, while the payment overview
 * methods build filters, page rows, key figures and groups on the server from one shared CTE.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Belege;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// All fields are readonly. Every method that touches the database opens a connection of its
    /// own, so no two calls, and no two steps inside DeleteBelegAsync, share a connection or a
    /// transaction.
    /// </summary>
    public class SqlRechnungeingangsBuchRepository : IRechnungeingangsBuchRepository
    {
        /// <summary>
        /// The connection factory is called once per operation and each result is disposed by a
        /// using block. A factory that handed out one shared instance would therefore give later
        /// calls a connection that has already been disposed.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// The firma provider is evaluated on every call, either through GetCtx or directly. A
        /// change of the active firma therefore takes effect on the next query without building a
        /// new repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// The user provider must yield a non-empty Guid for any method that goes through GetCtx.
        /// Otherwise those methods throw InvalidOperationException before they do any work.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        // Optional: Spiegelt jede mutierende Operation (Anlegen/Ändern/Löschen
        // von Zahlungseingängen) in die Zahlungsledger-Projektion.
        // null = kein Spiegel (z. B. ReadOnly-Kontexte oder Tests).
        private readonly IZahlungsledgerSchreiber _spiegel;

        /// <summary>
        /// The builder produces INSERT and UPDATE plans from a model type and a table name. Every
        /// Add and Update method asks it again with the connection that is already open, then lets
        /// the plan bind the parameters.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        // Tabellennamen
        private const string TblBeleg = "eingangbuch";
        /// <summary>
        /// Line items point to their parent row in eingangbuch through eingangbuch_id. The read and
        /// delete queries for lines enforce the firma through a join or subquery on the parent's
        /// firma_id.
        /// </summary>
        private const string TblLines = "eingangbuch_EntryLines";
        private const string TblKat = "AusgabenKategorien";
        private const string TblKonto = "EurKonto";
        /// <summary>
        /// A payment row links either to an eingangbuch row or, through dokument_id, to an outgoing
        /// document. The overview queries and DeleteZahlungseingangAsync choose the firma check and
        /// the display columns by testing which of the two links is set.
        /// </summary>
        private const string TblZahlungen = "eingangbuch_Zahlungseingaenge";

        /// <summary>
        /// The connection, firma and user delegates are required and are rejected when null. The
        /// mirror is optional: when it is null, payment writes only touch the payment table and
        /// skip the projection step.
        /// </summary>
        public SqlRechnungeingangsBuchRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider,
            IZahlungsledgerSchreiber spiegel = null)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
            _spiegel = spiegel;
        }

        /// <summary>
        /// Firma and user are resolved at call time. A null or empty user id aborts the operation
        /// before any connection is opened. The firma id is used exactly as the provider returns
        /// it.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int fid = _firmaIdProvider();
            Guid? uid = _userIdProvider();
            if (uid == null || uid == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(fid, uid.Value);
        }

        /// <summary>
        /// Öffentlicher Zugriff auf den Auto-PK-Kontext + die Verbindungsfabrik –
        /// für Repositories, die rohes SQL gegen die gleiche Datenbank absetzen
        /// müssen. So bleibt der Kontext („Welche Firma / welcher User?“)
        /// an einem einzigen Ort; der Aufrufer hält keine eigene Provider-Verdrahtung.
        /// </summary>
        public SqlAutoCommandBuilder.SqlRepoContext BearbeitungsKontext()
        {
            // Goes through the same GetCtx check as the internal calls, so an outside caller gets
            // the same exception when no user is set.
            return GetCtx();
        }

        public SqlConnection BearbeitungsVerbindung()
        {
            // The connection is returned unopened. The caller has to open and dispose it.
            return _connectionFactory();
        }




        // =========================================================
        //   1) AddBeleg / UpdateBeleg / DeleteBeleg / GetAll / GetById
        // =========================================================

        public async Task<BelegModel> AddBelegAsync(BelegModel beleg)
        {
            if (beleg == null) throw new ArgumentNullException(nameof(beleg));

            var ctx = GetCtx();

            // The firma always comes from the context and overwrites whatever the caller put into
            // the model. The stored firma_id therefore follows the current login and not the
            // incoming data.
            beleg.FirmaId = ctx.firma_id;

            // Dates left at DateTime.MinValue are replaced before the insert: delivery, invoice
            // and due dates get the fixed date written here, and the creation date gets the
            // current local time. Zahlungsdatum is nullable, so it is only replaced when it has a
            // value.
            if (beleg.Lieferdatum <= DateTime.MinValue) beleg.Lieferdatum = new DateTime(1900, 1, 1);
            if (beleg.Zahlungsdatum is { } zdIns && zdIns <= DateTime.MinValue) beleg.Zahlungsdatum = new DateTime(1900, 1, 1);

            if (beleg.Erstelltdatum <= DateTime.MinValue) beleg.Erstelltdatum = DateTime.Now;

            if (beleg.Rechnungsdatum <= DateTime.MinValue) beleg.Rechnungsdatum = new DateTime(1900, 1, 1);
            if (beleg.FaelligAm <= DateTime.MinValue) beleg.FaelligAm = new DateTime(1900, 1, 1);

            // UserId is set by property name through SqlModelMapper and not through a typed
            // property.
            SqlModelMapper.TrySet(beleg, "UserId", ctx.UserId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // WICHTIG: Auto-ID darf NICHT mit einspeisen
            var plan = await _builder.BuildInsertAsync<BelegModel>(con, TblBeleg);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // FillParams binds the model values and the context onto a command whose text came
            // from the same plan, so parameter names and SQL stay matched.
            plan.FillParams(cmd, beleg, ctx);

            // The insert returns the generated key as a scalar. Convert.ToInt32 turns a null
            // result into 0 and throws on DBNull, so the id written back is 0 when the statement
            // returns nothing.
            object? res = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(beleg, "id", Convert.ToInt32(res));

            return beleg;
        }

        public async Task<BelegModel> UpdateBelegAsync(BelegModel beleg)
        {
            if (beleg == null) throw new ArgumentNullException(nameof(beleg));

            var ctx = GetCtx();

            // Firma and user are overwritten from the context exactly as on insert, so an update
            // cannot move a row to the firma that the caller's model carries.
            beleg.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(beleg, "UserId", ctx.UserId);

            // The id is read by name. A missing or non-positive id stops the update before any
            // connection is opened.
            int id = Convert.ToInt32(SqlModelMapper.GetValue(beleg, "id") ?? 0);
            if (id <= 0)
                throw new InvalidOperationException("Beleg hat keine gültige Id für Update.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan is built with id and firma_id as key columns. The id is passed separately
            // from the model values when the parameters are bound.
            var plan = await _builder.BuildUpdateAsync<BelegModel>(con, TblBeleg, idColumn: "id", firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, beleg, ctx, id);

            // The affected-row count is discarded, so the model is returned whether or not a row
            // matched the key.
            await cmd.ExecuteNonQueryAsync();

            return beleg;
        }

        /// <summary>
        /// Ändert nur die angegebenen Felder (per <see cref="BelegFelder"/>-Schlüssel)
        /// für mehrere Belege in EINEM SQL-Befehl je Block von höchstens 500 Ids.
        /// Liefert die Anzahl geänderter Zeilen.
        /// </summary>
        public async Task<int> UpdateBelegFelderAsync(IReadOnlyCollection<int> ids,
            IReadOnlyDictionary<string, object?> felder)
        {
            // Null or empty ids or fields return 0 right away. This happens before GetCtx, so no
            // database access and no logged-in user are needed in that case.
            if (ids == null || ids.Count == 0 || felder == null || felder.Count == 0)
                return 0;

            var ctx = GetCtx();
            int gesamt = 0;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // SQL Server erlaubt höchstens 2100 Parameter pro Befehl.
            foreach (var chunk in ids.Distinct().Chunk(500))
            {
                // Each chunk gets a new command, so the SET parameters are bound again for every
                // chunk along with that chunk's ids.
                using var cmd = con.CreateCommand();

                // SET pairs are built from felder. Each key is mapped through
                // BelegFelder.SpaltenNamen, so only column names from that map reach the SQL text.
                // Because felder is the same for every chunk, an unknown key throws while the
                // first chunk is being built, before any UPDATE runs.
                var set = new List<string>();
                int i = 0;
                foreach (var kv in felder)
                {
                    if (!BelegFelder.SpaltenNamen.TryGetValue(kv.Key, out var spalte))
                        throw new InvalidOperationException($"Unbekanntes Feld: {kv.Key}");
                    // Values are bound as @w0, @w1 and so on. A null value becomes DBNull, which
                    // sets the column to SQL NULL.
                    var pn = $"@w{i++}";
                    set.Add($"[{spalte}] = {pn}");
                    cmd.Parameters.AddWithValue(pn, kv.Value ?? DBNull.Value);
                }

                // Ids become @id0 up to @id(n-1) for the IN list. Example: 1,200 distinct ids with
                // 3 fields run as chunks of 500, 500 and 200. The largest command then carries 3 +
                // 500 + 1 = 504 parameters, well under the 2,100 limit.
                var idParams = new List<string>();
                for (int i2 = 0; i2 < chunk.Length; i2++)
                {
                    var pn = $"@id{i2}";
                    idParams.Add(pn);
                    cmd.Parameters.AddWithValue(pn, chunk[i2]);
                }

                // firma_id-Scoping wie in jedem anderen Schreibpfad — die IN-Liste
                // ändert nie Belege anderer Firmen.
                cmd.Parameters.AddWithValue("@firma", ctx.firma_id);
                // Column names come from the map and are bracketed, and the table name comes from
                // the constant. Every value and id is a parameter.
                cmd.CommandText =
                    $"UPDATE [{TblBeleg}] SET {string.Join(", ", set)} " +
                    $"WHERE firma_id = @firma AND id IN ({string.Join(", ", idParams)})";

                // The affected-row counts of all chunks are added up. Ids that do not exist or
                // belong to another firma add 0.
                gesamt += await cmd.ExecuteNonQueryAsync();
            }

            return gesamt;
        }

        public async Task DeleteBelegAsync(int id)
        {
            // Dependent rows are removed before the parent: first the payments, then the line
            // items, then the Beleg row. Each step opens a connection of its own.
            var ctx = GetCtx();

            // 1) Zahlungen löschen
            var zahlungen = await GetZahlungseingaengeByBelegIdAsync(id);
            // Payments are deleted one at a time through DeleteZahlungseingangAsync rather than
            // with a single statement, so that the mirror call runs for every payment id.
            foreach (var z in zahlungen)
            {
                await DeleteZahlungseingangAsync(z.Id);
            }

            // 2) Line-Items löschen
            await DeleteEntryBelegByEingangsbuchIdAsync(id);

            // 3) Beleg löschen
            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
DELETE FROM dbo.[eingangbuch]
WHERE id=@id AND firma_id=@firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            // The delete also matches firma_id, so an id that belongs to another firma deletes
            // nothing.
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<BelegModel>> GetBelegeByEinkaufBestellungAsync(int einkaufBestellungId)
        {
            // Loads every Beleg of the firma and filters in memory on EinkaufBestellungId. The
            // cost therefore grows with the firma's whole table, not with the number of matches.
            var all = await GetEingangRechnungsAsync();

            // Beleg.EinkaufBestellungId ist ein int? – sauber vergleichen
            return all
                .Where(b => b.EinkaufBestellungId.HasValue &&
                            b.EinkaufBestellungId.Value == einkaufBestellungId)
                .ToList();
        }

        /// <summary>
        /// Reads only the payment-term columns of Belege linked to a purchase order. The query
        /// selects EinkaufBestellungId, so it does not need to check the mapped value again.
        /// </summary>
        public async Task<IReadOnlyList<BelegZahlungsfrist>> GetBelegZahlungsfristenAsync(CancellationToken ct = default)
        {
            var ctx = GetCtx();
            var liste = new List<BelegZahlungsfrist>();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT EinkaufBestellungId, FaelligAm, Rechnungsdatum, SkontoProzent, SkontoTage,
       OffenerBetrag, Bezahlt, IstStorniert
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id AND EinkaufBestellungId IS NOT NULL;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // NULL columns become defaults: both dates become DateTime.MinValue, OffenerBetrag
                // becomes 0 and both flags become false. The skonto values and EinkaufBestellungId
                // stay null because they are read with as.
                liste.Add(new BelegZahlungsfrist
                {
                    EinkaufBestellungId = r["EinkaufBestellungId"] as int?,
                    FaelligAm = r["FaelligAm"] is DateTime fa ? fa : DateTime.MinValue,
                    Rechnungsdatum = r["Rechnungsdatum"] is DateTime rd ? rd : DateTime.MinValue,
                    SkontoProzent = r["SkontoProzent"] as decimal?,
                    SkontoTage = r["SkontoTage"] as int?,
                    OffenerBetrag = r["OffenerBetrag"] is decimal ob ? ob : 0m,
                    Bezahlt = (r["Bezahlt"] is bool bz) && bz,
                    IstStorniert = (r["IstStorniert"] is bool st) && st
                });
            }

            return liste;
        }

        public async Task<ObservableCollection<BelegModel>> GetEingangRechnungsAsync()
        {
            var ctx = GetCtx();
            var list = new List<BelegModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id
ORDER BY id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var model = SqlModelMapper.Map<BelegModel>(r);
                list.Add(model);
            }

            return new ObservableCollection<BelegModel>(list);
        }

        /// <summary>
        /// Returns the highest BelegNr of the firma, or 0 when the firma has no rows.
        /// </summary>
        public async Task<int> GetLastBelegNrAsync()
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 BelegNr
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id
ORDER BY BelegNr DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            object o = await cmd.ExecuteScalarAsync();
            // ExecuteScalar gives null when no row matches and DBNull when the top BelegNr is
            // NULL. Both cases map to 0.
            return (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
        }

        /// <summary>
        /// Several Belege may reference the same document. ORDER BY id DESC picks the one with the
        /// highest id.
        /// </summary>
        public async Task<BelegModel?> GetBelegByDokumentIdAsync(int dokumentId)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id AND DokumentId=@did
ORDER BY id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@did", dokumentId);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<BelegModel>(r);

            return null;
        }

        /// <summary>
        /// Only four columns are selected, so the mapped models are filled from id, DokumentId,
        /// Rechnungsdatum and BelegUrls alone.
        /// </summary>
        public async Task<IReadOnlyList<BelegModel>> GetRechnungsSpiegelOhneDateiAsync(DateTime seit)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Rechnungsspiegel mit Dokument, aber ohne hinterlegte Datei (BelegUrls leer),
            // ab dem Rechnungsdatum @seit.
            cmd.CommandText = @"
SELECT id, DokumentId, Rechnungsdatum, BelegUrls
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id AND Belegtyp=@belegtyp AND DokumentId > 0
  AND (BelegUrls IS NULL OR LTRIM(RTRIM(BelegUrls)) = '')
  AND Rechnungsdatum >= @seit
ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // Belegtyp is compared by its integer value. Together with the BelegUrls test, only
            // Einnahme rows whose BelegUrls is NULL or blank after trimming are returned.
            cmd.Parameters.AddWithValue("@belegtyp", (int)Belegtyp.Einnahme);
            // seit is cut to midnight, so every Rechnungsdatum on that day qualifies, whatever its
            // time.
            cmd.Parameters.AddWithValue("@seit", seit.Date);

            var liste = new List<BelegModel>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                liste.Add(SqlModelMapper.Map<BelegModel>(r));
            return liste;
        }

        /// <summary>
        /// Returns null both when the id does not exist and when it belongs to another firma.
        /// UpsertBelegAsync uses this null to choose between update and insert.
        /// </summary>
        public async Task<BelegModel?> GetBelegByIdAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id AND id=@id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@id", id);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<BelegModel>(r);

            return null;
        }






        // INSERT, wenn Beleg.Id = 0 / null ist (neuer Datensatz)
        // UPDATE, wenn Id > 0
        public async Task<BelegModel> UpsertBelegAsync(
            BelegModel model,
            string? aiJson = null,
            string? supabaseIdHint = null)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // Three lookups choose the path, in this order: a numeric hint id that exists, then
            // the model's own id if it exists, then an existing row with the same BelegNr in the
            // firma. Only when none of them matches is the model inserted.
            var ctx = GetCtx();

            model.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(model, "UserId", ctx.UserId);

            // aiJson is stored only when it has content. A null or blank value leaves the model's
            // AiJson as it was.
            if (!string.IsNullOrWhiteSpace(aiJson))
                SqlModelMapper.TrySet(model, "AiJson", aiJson);

            // Hint wie Supabase akzeptieren
            if (!string.IsNullOrWhiteSpace(supabaseIdHint) &&
                int.TryParse(supabaseIdHint, out var hintId) &&
                hintId > 0)
            {
                // The hint is written into the model before the existence check and stays there
                // even when no row exists. The following id check then looks up the same value
                // again. Example: hint "42", no row 42, model BelegNr 17 found as id 9, so the id
                // becomes 9 and the row is updated.
                SqlModelMapper.TrySet(model, "id", hintId);

                var exists0 = await GetBelegByIdAsync(hintId);
                if (exists0 is not null)
                    return await UpdateBelegAsync(model);
            }

            // vorhandene Id
            var currentId = Convert.ToInt32(SqlModelMapper.GetValue(model, "id") ?? 0);
            // A positive id that no longer exists in the firma falls through to the BelegNr lookup
            // instead of raising an error.
            if (currentId > 0)
            {
                var exists = await GetBelegByIdAsync(currentId);
                if (exists is not null)
                    return await UpdateBelegAsync(model);
            }

            // Fallback: vorhandenen Beleg über (firma_id, BelegNr) suchen
            var belegNr = Convert.ToInt32(SqlModelMapper.GetValue(model, "BelegNr") ?? 0);
            // BelegNr is read by name and converted to int. A model without a positive number
            // skips this lookup and goes straight to the insert.
            if (belegNr > 0)
            {
                var existing = await FindByFirmaAndBelegNrAsync(ctx.firma_id, belegNr);
                if (existing is not null)
                {
                    // Taking over the found row's id turns the incoming model into an update of
                    // that row, so no second row with the same BelegNr is created.
                    SqlModelMapper.TrySet(model, "id", existing.Id);
                    return await UpdateBelegAsync(model);
                }
            }

            // Reached only when no lookup matched. AddBelegAsync replaces any id set above with
            // the key the database generates.
            return await AddBelegAsync(model);
        }

        /// <summary>
        /// When several rows share the BelegNr, the one with the highest id wins. A non-positive
        /// number returns null without opening a connection.
        /// </summary>
        private async Task<BelegModel?> FindByFirmaAndBelegNrAsync(int firma_id, int belegNr)
        {
            if (belegNr <= 0) return null;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id AND BelegNr=@nr
ORDER BY id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@nr", belegNr);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<BelegModel>(r);

            return null;
        }





        // =========================================================
        //   3) Kategorien CRUD
        // =========================================================
        public async Task<ObservableCollection<AusgabenKategorie>> GetKategorienAsync()
        {
            // Lists the firma's categories in id order.
            var ctx = GetCtx();
            var list = new List<AusgabenKategorie>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.[AusgabenKategorien]
WHERE firma_id=@firma_id
ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<AusgabenKategorie>(r));
            }

            return new ObservableCollection<AusgabenKategorie>(list);
        }

        public async Task<AusgabenKategorie> AddKategorieAsync(AusgabenKategorie item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var ctx = GetCtx();
            item.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<AusgabenKategorie>(con, TblKat);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, item, ctx);

            object? res = await cmd.ExecuteScalarAsync();
            // The key is written back under the property name "ID" in upper case.
            // UpdateKategorieAsync reads it under that same name.
            SqlModelMapper.TrySet(item, "ID", Convert.ToInt32(res));

            return item;
        }

        public async Task<AusgabenKategorie> UpdateKategorieAsync(AusgabenKategorie item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var ctx = GetCtx();
            item.FirmaId = ctx.firma_id;

            // A missing or non-positive ID throws before any connection is opened.
            int id = Convert.ToInt32(SqlModelMapper.GetValue(item, "ID") ?? 0);
            if (id <= 0) throw new InvalidOperationException("Kategorie hat keine gültige ID.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The category update plan uses id and firma_id as key columns, so only a category of
            // the current firma can change.
            var plan = await _builder.BuildUpdateAsync<AusgabenKategorie>(
                con, TblKat, idColumn: "id", firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, item, ctx, id);

            await cmd.ExecuteNonQueryAsync();
            return item;
        }

        /// <summary>
        /// Deletes only within the firma. Rows in other tables that may reference the category are
        /// not touched here.
        /// </summary>
        public async Task DeleteKategorieAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
DELETE FROM dbo.[AusgabenKategorien]
WHERE id=@id AND firma_id=@firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        // =========================================================
        //   4) EurKonto CRUD
        // =========================================================
        public async Task<ObservableCollection<EurKonto>> GetEurKontenAsync()
        {
            var ctx = GetCtx();
            var list = new List<EurKonto>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Selects an explicit column list and orders by Nummer, so the accounts come back
            // sorted by their number.
            cmd.CommandText = @"
SELECT id, Nummer, Bezeichnung, firma_id, UserId, ErstelltAm, GeandertAm
FROM dbo.[EurKonto]
WHERE firma_id = @firma_id
ORDER BY Nummer;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<EurKonto>(r));
            }

            return new ObservableCollection<EurKonto>(list);
        }

        public async Task<EurKonto> AddEurKontoAsync(EurKonto konto)
        {
            if (konto == null) throw new ArgumentNullException(nameof(konto));
            var ctx = GetCtx();
            konto.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<EurKonto>(con, TblKonto);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, konto, ctx);

            object? res = await cmd.ExecuteScalarAsync();
            // The generated key is written back as id. UpdateEurKontoAsync reads it under that
            // same name.
            SqlModelMapper.TrySet(konto, "id", Convert.ToInt32(res));

            return konto;
        }

        public async Task<EurKonto> UpdateEurKontoAsync(EurKonto konto)
        {
            if (konto == null) throw new ArgumentNullException(nameof(konto));
            var ctx = GetCtx();
            konto.FirmaId = ctx.firma_id;

            // A missing or non-positive id throws before any connection is opened.
            int id = Convert.ToInt32(SqlModelMapper.GetValue(konto, "id") ?? 0);
            if (id <= 0) throw new InvalidOperationException("EurKonto hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<EurKonto>(
                con, TblKonto, idColumn: "id", firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, konto, ctx, id);

            await cmd.ExecuteNonQueryAsync();
            return konto;
        }

        public async Task DeleteEurKontoAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
DELETE FROM dbo.[EurKonto]
WHERE id=@id AND firma_id=@firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        // =========================================================
        //   5) EntryLines CRUD (+ Filter nach Beleg, + All)
        // =========================================================
        public async Task<BelegEntryLine> AddBelegEntryLineAsync(BelegEntryLine line)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The connection is opened before GetCtx here. A missing user id therefore throws
            // after the connection exists, and the using block still disposes it.
            var ctx = GetCtx();

            var plan = await _builder.BuildInsertAsync<BelegEntryLine>(con, TblLines);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, line, ctx);

            object? res = await cmd.ExecuteScalarAsync();
            // The generated key is written back as id. The line is returned as the same instance
            // that was passed in.
            SqlModelMapper.TrySet(line, "id", Convert.ToInt32(res));

            return line;
        }

        public async Task<BelegEntryLine> UpdateBelegEntryLineAsync(BelegEntryLine line)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));

            int id = Convert.ToInt32(SqlModelMapper.GetValue(line, "id") ?? 0);
            if (id <= 0) throw new InvalidOperationException("Line hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();

            // Lines also use firma_id as a key column of their update plan, next to id.
            var plan = await _builder.BuildUpdateAsync<BelegEntryLine>(
                con, TblLines, idColumn: "id", firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, line, ctx, id);

            await cmd.ExecuteNonQueryAsync();
            return line;
        }

        public async Task DeleteBelegEntryLineAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Scoping goes through the parent row: the line is deleted only if its eingangbuch_id
            // names a Beleg of the current firma.
            const string sql = @"
DELETE FROM dbo.[eingangbuch_EntryLines]
WHERE id=@id
  AND eingangbuch_id IN (SELECT id FROM dbo.[eingangbuch] WHERE firma_id=@firma_id);";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<ObservableCollection<BelegEntryLine>> GetLinesRechnungsIDByIdAsync(int eingangbuchId)
        {
            var ctx = GetCtx();
            var list = new List<BelegEntryLine>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // The join on the parent Beleg enforces the firma. Lines come back sorted by Position,
            // ascending.
            cmd.CommandText = @"
SELECT l.*
FROM dbo.[eingangbuch_EntryLines] AS l
INNER JOIN dbo.[eingangbuch] AS b ON b.id = l.eingangbuch_id
WHERE l.eingangbuch_id=@eid
  AND b.firma_id=@firma_id
ORDER BY l.Position ASC;";
            cmd.Parameters.AddWithValue("@eid", eingangbuchId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<BelegEntryLine>(r));
            }

            return new ObservableCollection<BelegEntryLine>(list);
        }

        public async Task DeleteEntryBelegByEingangsbuchIdAsync(int eingangbuchId)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Removes all lines of one Beleg. The IN subquery turns the statement into a no-op
            // when that Beleg belongs to another firma.
            const string sql = @"
DELETE FROM dbo.[eingangbuch_EntryLines]
WHERE eingangbuch_id=@eid
  AND eingangbuch_id IN (SELECT id FROM dbo.[eingangbuch] WHERE firma_id=@firma_id);";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@eid", eingangbuchId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Lädt die Belege der Firma mit den angegebenen Ids und liefert sie als
        /// <see cref="BelegLight"/> (über <c>BelegLight.AusBeleg</c>), nach Id.
        /// </summary>
        public async Task<Dictionary<long, BelegLight>> GetBelegLightByIdsAsync(IEnumerable<long> belegIds)
        {
            // Null input, non-positive ids and duplicates are dropped. If nothing is left, an
            // empty dictionary is returned before GetCtx runs, so no user is needed in that case.
            var ids = (belegIds?.Where(x => x > 0).Distinct().ToArray()) ?? Array.Empty<long>();
            if (ids.Length == 0)
                return new Dictionary<long, BelegLight>();

            var ctx = GetCtx();
            var dict = new Dictionary<long, BelegLight>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // SQL Server erlaubt höchstens 2100 Parameter pro Befehl.
            const int maxProBefehl = 2000;
            // Ids are sent in chunks of 2,000. Example: 4,500 ids run as 2,000, 2,000 and 500, and
            // each command carries at most 2,001 parameters including @firma_id.
            for (int offset = 0; offset < ids.Length; offset += maxProBefehl)
            {
                var chunk = ids.Skip(offset).Take(maxProBefehl).ToArray();

                using var cmd = con.CreateCommand();
                var pNamen = new List<string>(chunk.Length);
                for (int i = 0; i < chunk.Length; i++)
                {
                    var pName = "@p" + i;
                    pNamen.Add(pName);
                    // Each chunk uses a new command, so parameter names start again at @p0. The
                    // long ids are cast to int for binding.
                    cmd.Parameters.AddWithValue(pName, (int)chunk[i]);
                }
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.CommandText = $@"
SELECT *
FROM dbo.[{TblBeleg}]
WHERE firma_id=@firma_id AND id IN ({string.Join(",", pNamen)});";

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var model = SqlModelMapper.Map<BelegModel>(r);
                    // AusBeleg may return null, and such a Beleg is left out. Ids that do not
                    // exist or belong to another firma are simply missing from the dictionary.
                    var light = BelegLight.AusBeleg(model);
                    if (light != null)
                        dict[model.Id] = light;
                }
            }

            return dict;
        }

        public async Task<ObservableCollection<BelegEntryLine>> GetEntryLinesAsync()
        {
            var ctx = GetCtx();
            var list = new List<BelegEntryLine>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // All lines of all the firma's Belege, with the firma enforced through the join and
            // the highest line id first.
            cmd.CommandText = @"
SELECT l.*
FROM dbo.[eingangbuch_EntryLines] AS l
INNER JOIN dbo.[eingangbuch] AS b ON b.id = l.eingangbuch_id
WHERE b.firma_id=@firma_id
ORDER BY l.id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<BelegEntryLine>(r));

            return new ObservableCollection<BelegEntryLine>(list);
        }

        public async Task<BelegModel?> GetByFileNameAsync(string fileName, int? firma_id = null, Guid? userId = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            // Only the last path segment is compared, so "/scans/rechnung.pdf" and "rechnung.pdf"
            // look up the same file_name. Surrounding spaces are trimmed after the path is cut.
            fileName = System.IO.Path.GetFileName(fileName).Trim();

            // GetCtx runs even when firma_id is passed, so a logged-in user is required in every
            // case.
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            // An explicit firma_id replaces the context firma for this query.
            int fid = firma_id.HasValue ? firma_id.Value : ctx.firma_id;

            string sql = @"
SELECT TOP 1 *
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id
  AND file_name=@fn
";
            // The user filter is added only for a non-empty Guid. The same test guards the
            // parameter below, so the SQL text and the parameters stay in step.
            if (userId.HasValue && userId.Value != Guid.Empty)
                sql += " AND UserId=@uid";

            sql += " ORDER BY id DESC;";

            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", fid);
            cmd.Parameters.AddWithValue("@fn", fileName);

            if (userId.HasValue && userId.Value != Guid.Empty)
                cmd.Parameters.AddWithValue("@uid", userId.Value);

            using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
                return SqlModelMapper.Map<BelegModel>(r);

            return null;
        }





        // =========================================================
        //   Port von Supabase
        // =========================================================

        public async Task<BelegModel?> FindExistingByKeysAsync(
            int firma_id, string name, string ort, string strasse, string land,
            string belegNr, Belegtyp belegTyp,
            CancellationToken ct = default)
        {
            // Here GetCtx only checks that a user is logged in. The query itself filters on the
            // firma_id argument.
            var ctx = GetCtx();

            // Normalisieren
            string NL(string? s) =>
                string.IsNullOrWhiteSpace(s)
                    ? string.Empty
                    : System.Text.RegularExpressions.Regex.Replace(s.Trim(), @"\s+", " ");

            // NL trims and collapses runs of whitespace into single spaces, and null or blank
            // becomes empty. Example: "  Haupt   Str. 5 " becomes "Haupt Str. 5". Stored values
            // must have the same form to match with =.
            string nName = NL(name);
            string nOrt = NL(ort);
            string nStrasse = NL(strasse);
            string nLand = NL(land);
            string nBelegNr = NL(belegNr);

            // Ohne Mindestschlüssel ist eine Suche nicht sinnvoll
            if (string.IsNullOrWhiteSpace(nBelegNr) &&
                string.IsNullOrWhiteSpace(nName) &&
                string.IsNullOrWhiteSpace(nOrt) &&
                string.IsNullOrWhiteSpace(nStrasse) &&
                string.IsNullOrWhiteSpace(nLand))
            {
                // Without any key, only the firma and Belegtyp conditions would remain and any row
                // would match, so the method returns null instead.
                return null;
            }

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@belegtyp", (int)belegTyp);

            // Each non-empty key adds one AND condition, and empty keys do not restrict the
            // search. Example: with only the number and the name given, the WHERE has firma,
            // Belegtyp, ExterneRechnungsNr and ZahlungsempfaengerName.
            var where = new List<string>
            {
                "firma_id=@firma_id",
                "Belegtyp=@belegtyp"
            };

            if (!string.IsNullOrWhiteSpace(nBelegNr))
            {
                where.Add("(ExterneRechnungsNr=@bnr OR externeRechnungsNr=@bnr)");
                // One parameter serves both spellings of the column name in the OR condition.
                cmd.Parameters.AddWithValue("@bnr", nBelegNr);
            }

            if (!string.IsNullOrWhiteSpace(nName))
            {
                where.Add("(ZahlungsempfaengerName=@name OR zahlungsempfaengerName=@name)");
                cmd.Parameters.AddWithValue("@name", nName);
            }

            if (!string.IsNullOrWhiteSpace(nOrt))
            {
                where.Add("(ZahlungsempfaengerOrt=@ort OR zahlungsempfaengerOrt=@ort)");
                cmd.Parameters.AddWithValue("@ort", nOrt);
            }

            if (!string.IsNullOrWhiteSpace(nStrasse))
            {
                where.Add("(ZahlungsempfaengerStrasse=@strasse OR zahlungsempfaengerStrasse=@strasse)");
                cmd.Parameters.AddWithValue("@strasse", nStrasse);
            }

            if (!string.IsNullOrWhiteSpace(nLand))
            {
                where.Add("(LandKey=@land OR lieferlandKey=@land)");
                // The land value matches either LandKey or lieferlandKey.
                cmd.Parameters.AddWithValue("@land", nLand);
            }

            // Only the fixed condition strings are concatenated into the SQL, and all values are
            // parameters. Among several matches, the highest id wins.
            cmd.CommandText = $@"
SELECT TOP 1 *
FROM dbo.[{TblBeleg}]
WHERE {string.Join(" AND ", where)}
ORDER BY id DESC;";

            using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
                return SqlModelMapper.Map<BelegModel>(r);

            return null;
        }



        public async Task<List<BelegModel>> GetBelegeByPartnerAsync(
            string partnerName, DateTime seit, int limit = 60,
            CancellationToken ct = default)
        {
            var list = new List<BelegModel>();

            // A blank partner name returns an empty list before GetCtx runs.
            if (string.IsNullOrWhiteSpace(partnerName))
                return list;

            var ctx = GetCtx();

            // The name is normalized the same way as NL in FindExistingByKeysAsync, so stored
            // names must be single-spaced and trimmed to match exactly.
            string nName = System.Text.RegularExpressions.Regex.Replace(
                partnerName.Trim(), @"\s+", " ");

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id
  AND (ZahlungsempfaengerName=@name OR zahlungsempfaengerName=@name)
  AND Rechnungsdatum>=@seit
ORDER BY Rechnungsdatum DESC, id DESC;";

            // TOP takes the limit as a parameter. Rows come newest Rechnungsdatum first, with id
            // breaking ties.
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@name", nName);
            cmd.Parameters.AddWithValue("@seit", seit);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(SqlModelMapper.Map<BelegModel>(r));

            return list;
        }




        // =========================================================
        //   Port von Supabase
        // =========================================================

        /// <summary>
        /// Stellt sicher, dass der Beleg im lokalen Server existiert und liefert die Server-Id.
        /// - Id&gt;0 → Id wird unverändert zurückgegeben.
        /// - Id=0 → INSERT, die neue Id wird am Modell gesetzt.
        /// </summary>
        public async Task<int> EnsureRemoteBelegIdAsync(BelegModel m, CancellationToken ct = default)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));

            // A positive id is returned as it is, without any lookup in the database.
            if (m.Id > 0)
                return m.Id;

            var r = await AddBelegAsync(m); // INSERT
            // The id is read by name first, and r.Id is used only when that gives null.
            // AddBelegAsync returns the same instance, so r and m are the same object.
            var id = Convert.ToInt32(SqlModelMapper.GetValue(r, "id") ?? r.Id);
            if (id <= 0) throw new InvalidOperationException("Insert Beleg fehlgeschlagen (keine Id).");
            m.Id = id;
            return id;
        }

        /// <summary>
        /// Batch-Insert für EntryLines. Erwartet: BelegId ist für die Positionen gesetzt.
        /// </summary>
        public async Task<IReadOnlyList<BelegEntryLine>> AddBelegEntryLinesBulkAsync(
            IEnumerable<BelegEntryLine> lines,
            CancellationToken ct = default)
        {
            // The input is materialized once. Null or empty input returns an empty array without
            // opening a connection.
            var list = lines?.ToList() ?? new List<BelegEntryLine>();
            if (list.Count == 0) return Array.Empty<BelegEntryLine>();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            var ctx = GetCtx();

            // All lines share one connection but each is inserted by a command of its own, with no
            // transaction around the loop. Lines inserted before a failure stay stored.
            foreach (var ln in list)
            {
                // Cancellation is checked before each line, so lines already inserted stay when
                // the token fires midway.
                ct.ThrowIfCancellationRequested();

                SqlModelMapper.TrySet(ln, "firma_id", ctx.firma_id);
                SqlModelMapper.TrySet(ln, "UserId", ctx.UserId);

                var plan = await _builder.BuildInsertAsync<BelegEntryLine>(con, TblLines);

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;

                plan.FillParams(cmd, ln, ctx);

                object? res = await cmd.ExecuteScalarAsync(ct);

                // A null or DBNull key leaves the line's id unchanged instead of converting it to
                // 0.
                if (res != null && res != DBNull.Value)
                    SqlModelMapper.TrySet(ln, "id", Convert.ToInt32(res));
            }

            return list;
        }


        // =========================================================
        //   RowVer based sync: changed since / ids
        // =========================================================
        public async Task<IReadOnlyList<BelegModel>> GetChangedSinceRowVerAsync(
            byte[]? lastRowVer, int firmaId, CancellationToken ct = default)
        {
            // Returns rows whose RowVer is greater than lastRowVer, oldest change first, so the
            // RowVer of the last row can serve as the start of the next call. A null lastRowVer
            // returns every row of the firma.
            var list = new List<BelegModel>();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.[eingangbuch]
WHERE firma_id = @firma_id
  AND (@rv IS NULL OR RowVer > @rv)
ORDER BY RowVer ASC;";

            // firmaId comes from the argument and this method does not call GetCtx, so it runs
            // without a logged-in user.
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            // The parameter is declared as Timestamp rather than added with AddWithValue, so it
            // has a defined type even when its value is DBNull for the IS NULL test.
            var pRv = new Microsoft.Data.SqlClient.SqlParameter("@rv", System.Data.SqlDbType.Timestamp);
            pRv.Value = (object?)lastRowVer ?? DBNull.Value;
            cmd.Parameters.Add(pRv);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(SqlModelMapper.Map<BelegModel>(r));

            return list;
        }

        public async Task<IReadOnlyList<int>> GetIdsAsync(
            int firmaId, CancellationToken ct = default)
        {
            // Returns every id of the given firma in no set order. GetCtx is not called here.
            var ids = new List<int>();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                ids.Add(r.GetInt32(0));

            return ids;
        }



        // =========================================================
        //   ZAHLUNGSEINGANG: CRUD & Lookups
        // =========================================================

        public async Task<ZahlungseingangModel> AddZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

            var ctx = GetCtx();

            // Firma and user both come from the context, overwriting what the caller set.
            zahlung.FirmaId = ctx.firma_id;
            zahlung.UserId = ctx.UserId;

            // An ErstelltAm left at DateTime.MinValue becomes the current local time.
            if (zahlung.ErstelltAm <= DateTime.MinValue) zahlung.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<ZahlungseingangModel>(con, TblZahlungen);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, zahlung, ctx);

            object? res = await cmd.ExecuteScalarAsync();
            // The generated key is set before the mirror call, so SpiegleAnlageAsync receives the
            // model with its id. If the mirror throws, the payment row is already stored.
            SqlModelMapper.TrySet(zahlung, "id", Convert.ToInt32(res));

            // Spiegel-Schreiber: Projektionszeile anlegen.
            if (_spiegel != null)
                await _spiegel.SpiegleAnlageAsync(zahlung);

            return zahlung;
        }

        public async Task<ZahlungseingangModel> UpdateZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

            var ctx = GetCtx();

            // Only FirmaId is copied from the context here. UserId is not set by this method.
            zahlung.FirmaId = ctx.firma_id;

            int id = Convert.ToInt32(SqlModelMapper.GetValue(zahlung, "id") ?? 0);
            if (id <= 0) throw new InvalidOperationException("Zahlungseingang hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<ZahlungseingangModel>(
                con, TblZahlungen, idColumn: "id", firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, zahlung, ctx, id);

            // The mirror is called after the update, whatever the affected-row count was.
            await cmd.ExecuteNonQueryAsync();

            // Spiegel-Schreiber: Projektionszeile aktualisieren.
            if (_spiegel != null)
                await _spiegel.SpiegleAenderungAsync(zahlung);

            return zahlung;
        }

        public async Task DeleteZahlungseingangAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The firma check depends on the link. With a positive eingangbuch_id, the parent
            // Beleg must belong to the firma; otherwise dokument_id must name a Dokumente row of
            // the firma. A payment that has neither link matches neither branch and is not
            // deleted.
            const string sql = @"
DELETE FROM dbo.[eingangbuch_Zahlungseingaenge]
WHERE id=@id
  AND (
        (eingangbuch_id IS NOT NULL AND eingangbuch_id <> 0
         AND eingangbuch_id IN (SELECT id FROM dbo.[eingangbuch] WHERE firma_id=@firma_id))
     OR ((eingangbuch_id IS NULL OR eingangbuch_id = 0)
         AND dokument_id IN (SELECT id FROM dbo.[Dokumente] WHERE firma_id=@firma_id))
      );";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            // SpiegleLoeschungAsync receives the id even when the DELETE matched no row.
            await cmd.ExecuteNonQueryAsync();

            // Spiegel-Schreiber: Projektionszeile löschen.
            if (_spiegel != null)
                await _spiegel.SpiegleLoeschungAsync(id);
        }

        public async Task<ObservableCollection<ZahlungseingangModel>> GetZahlungseingaengeByBelegIdAsync(int eingangbuchId)
        {
            var ctx = GetCtx();
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // ErfasstVon is built in SQL: first and last name joined and trimmed, or Benutzername
            // when that result is empty, or NULL. Example: empty names with Benutzername 'kasse1'
            // give 'kasse1'. The inner join returns only payments of a Beleg that belongs to the
            // firma.
            cmd.CommandText = @"
SELECT z.*,
       COALESCE(
           NULLIF(LTRIM(RTRIM(CONCAT(ISNULL(fb.Vorname, N''), N' ', ISNULL(fb.Nachname, N'')))), N''),
           NULLIF(fb.Benutzername, N'')
       ) AS ErfasstVon
FROM dbo.[eingangbuch_Zahlungseingaenge] z
INNER JOIN dbo.[eingangbuch] b
    ON b.id = z.eingangbuch_id
   AND b.firma_id=@firma_id
LEFT JOIN dbo.[Firmen_Benutzer] fb
    ON fb.user_id = z.userId
   AND fb.firma_id = z.firma_id
WHERE z.eingangbuch_id=@id
ORDER BY zahlungsdatum ASC;";
            cmd.Parameters.AddWithValue("@id", eingangbuchId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));
            }

            return new ObservableCollection<ZahlungseingangModel>(list);
        }

        public async Task<List<ZahlungseingangModel>> GetLetzteZahlungseingaengeAsync(int limit = 15)
        {
            // Filters on the payment's own firma_id with the provider value and does not call
            // GetCtx. Rows come newest payment date first, limited by TOP.
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP(@limit) *
FROM dbo.[eingangbuch_Zahlungseingaenge]
WHERE firma_id=@fid
ORDER BY zahlungsdatum DESC;";
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));
            }

            return list;
        }

        // =========================================================
        //   ZAHLUNGSEINGÄNGE: Geldfluss-/Abgleich-Abfragen
        // =========================================================

        public async Task<IReadOnlyList<ZahlungFuerAbgleich>> GetZahlungenFuerAbgleichAsync(DateTime von, DateTime bis)
        {
            var ctx = GetCtx();
            var list = new List<ZahlungFuerAbgleich>();

            // von..bis inklusive Tag: @von und @bis als SqlDbType.DateTime2,
            // exklusive Obergrenze.
            var vonTag = von.Date;
            var bisTag = bis.Date;
            // A reversed range returns an empty list without opening a connection.
            if (bisTag < vonTag)
                return list;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only payments attached to a Beleg of the firma are returned. Rows whose
            // eingangbuch_id is 0 or NULL drop out through the join and the > 0 test.
            cmd.CommandText = @"
SELECT z.id, z.eingangbuch_id, z.zahlungsdatum, z.betrag, z.external_reference_key
FROM dbo.[eingangbuch_Zahlungseingaenge] z
INNER JOIN dbo.[eingangbuch] b
    ON b.id = z.eingangbuch_id
   AND b.firma_id = @firma_id
WHERE z.eingangbuch_id > 0
  AND z.zahlungsdatum >= @von
  AND z.zahlungsdatum < @bis_exklusiv
ORDER BY z.zahlungsdatum ASC, z.id ASC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.Add("@von", SqlDbType.DateTime2).Value = vonTag;
            // The upper bound is the day after bis, compared with <. Example: von = bis = day D
            // covers D 00:00 up to, but not including, D+1 00:00. For the last representable day
            // AddDays(1) would throw, so DateTime.MaxValue is used there instead.
            cmd.Parameters.Add("@bis_exklusiv", SqlDbType.DateTime2).Value =
                bisTag < DateTime.MaxValue.Date ? bisTag.AddDays(1) : DateTime.MaxValue;

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Columns are read by position, in the SELECT order. eingangbuch_id cannot be NULL
                // here because of the inner join.
                list.Add(new ZahlungFuerAbgleich(
                    Id: Convert.ToInt32(r.GetValue(0)),
                    EingangbuchId: Convert.ToInt32(r.GetValue(1)),
                    Zahlungsdatum: Convert.ToDateTime(r.GetValue(2)),
                    Betrag: Convert.ToDecimal(r.GetValue(3)),
                    ExternalReferenceKey: r.IsDBNull(4) ? null : Convert.ToString(r.GetValue(4))));
            }

            return list;
        }

        /// <summary>
        /// Übersicht aller Zahlungseingänge einer Firma (Eingangsbelege und
        /// Ausgangsrechnungen), seitenweise und mit optionalen Filtern.
        /// </summary>
        public async Task<List<ZahlungseingangUebersichtItem>> GetZahlungseingaengeUebersichtAsync(
            DateTime? von = null, DateTime? bis = null,
            int? bankverbindungId = null, Guid? userId = null,
            string? suchtext = null, int top = 500,
            string? quelle = null, int skip = 0)
        {
            // Takes the firma straight from the provider, without GetCtx.
            var firmaId = _firmaIdProvider();
            var list = new List<ZahlungseingangUebersichtItem>();

            using var con = _connectionFactory();
            // For every row, the SELECT below computes all-time totals over every payment of the
            // same Beleg or Dokument, independent of paging. BezahltGesamt skips
            // Rechnungskorrektur rows and KorrekturGesamt sums them negated. Example: payments of
            // 100 and 50 plus a correction of −20 give 150 and 20.
            await con.OpenAsync();

            // WHERE-Klausel dynamisch.
            var where = new System.Text.StringBuilder();
            where.Append(@"
SELECT
    z.id                       AS Id,
    CASE WHEN z.dokument_id IS NOT NULL THEN N'Ausgangsrechnung' ELSE N'Eingangsbeleg' END AS Quelle,
    z.dokument_id              AS DokumentId,
    z.eingangbuch_id           AS EingangbuchId,
    z.zahlungsdatum            AS Zahlungsdatum,
    z.betrag                   AS Betrag,
    z.zahlungsart              AS Zahlungsart,
    z.bemerkung                AS Bemerkung,
    z.firma_bankverbindung_id  AS FirmaBankverbindungId,
    z.paypal_konto_id          AS PaypalKontoId,
    z.userId                   AS ErfasstVonUserId,
    z.erstelltAm               AS ErstelltAm,
    z.external_reference_key   AS ExternalReferenceKey,

    -- Beleg-Daten (Eingangsbeleg)
    b.belegNr                  AS B_BelegNr,
    b.brutto                   AS B_Brutto,
    b.zahlungsempfaengerName   AS B_Partner,

    -- Dokument-Daten (Ausgangsrechnung)
    d.Nr                       AS D_Nr,
    d.Brutto                   AS D_Brutto,
    d.KundeVorname             AS D_Vorname,
    d.KundeNachname            AS D_Nachname,
    d.FirmenNameZusatz         AS D_Firma,

    -- Erfasser (Anzeige)
    fb.Vorname                 AS U_Vorname,
    fb.Nachname                AS U_Nachname,
    fb.Benutzername            AS U_Benutzername,

    -- All-time Bezahlt-Summe des zugehörigen Belegs/der Rechnung (paging-unabhängig):
    -- erlaubt Status/Offen je Zeile ohne die Geschwisterzeilen im Speicher.
    CASE WHEN z.dokument_id IS NOT NULL
         THEN (SELECT ISNULL(SUM(CASE WHEN z2.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z2.betrag END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z2
               WHERE z2.dokument_id = z.dokument_id AND z2.firma_id = z.firma_id)
         ELSE (SELECT ISNULL(SUM(CASE WHEN z3.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z3.betrag END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z3
               WHERE z3.eingangbuch_id = z.eingangbuch_id AND z3.firma_id = z.firma_id)
    END                        AS BezahltGesamt,
    -- Rechnungskorrekturen (Zahlungsart N'Rechnungskorrektur', negativ gebucht) als
    -- POSITIVE Summe getrennt: sie mindern die Forderung, sind aber keine Zahlung.
    CASE WHEN z.dokument_id IS NOT NULL
         THEN (SELECT ISNULL(SUM(CASE WHEN z2.zahlungsart = N'Rechnungskorrektur' THEN -z2.betrag ELSE 0 END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z2
               WHERE z2.dokument_id = z.dokument_id AND z2.firma_id = z.firma_id)
         ELSE (SELECT ISNULL(SUM(CASE WHEN z3.zahlungsart = N'Rechnungskorrektur' THEN -z3.betrag ELSE 0 END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z3
               WHERE z3.eingangbuch_id = z.eingangbuch_id AND z3.firma_id = z.firma_id)
    END                        AS KorrekturGesamt
FROM dbo.[eingangbuch_Zahlungseingaenge] z
LEFT JOIN dbo.[eingangbuch]   b  ON b.id = z.eingangbuch_id AND b.firma_id = z.firma_id
LEFT JOIN dbo.[Dokumente]    d  ON d.id = z.dokument_id    AND d.firma_id = z.firma_id
LEFT JOIN dbo.[Firmen_Benutzer] fb ON fb.user_id = z.userId AND fb.firma_id = z.firma_id
WHERE z.firma_id = @fid");

            // Each optional filter appends its condition here, and the matching parameter is added
            // further down under the same test, so the SQL and the parameters stay aligned.
            if (von.HasValue)
                where.Append(" AND z.zahlungsdatum >= @von");
            // bis covers its whole day: the bound parameter is bis.Date plus one day and is
            // compared with <.
            if (bis.HasValue)
                where.Append(" AND z.zahlungsdatum < @bis");
            if (bankverbindungId.HasValue)
                where.Append(" AND z.firma_bankverbindung_id = @bankId");
            if (userId.HasValue)
                where.Append(" AND z.userId = @uid");
            // The search text is matched as a substring against payment, Beleg and Dokument text
            // columns through the single parameter @q.
            if (!string.IsNullOrWhiteSpace(suchtext))
                where.Append(@" AND (
    z.bemerkung LIKE @q
 OR z.zahlungsart LIKE @q
 OR b.belegNr    LIKE @q
 OR b.zahlungsempfaengerName LIKE @q
 OR CAST(d.Nr AS NVARCHAR(50)) LIKE @q
 OR d.KundeVorname  LIKE @q
 OR d.KundeNachname LIKE @q
 OR d.FirmenNameZusatz LIKE @q
)");

            // Quell-Filter (Arbeitsliste → Zahlungseingänge): Ausgangsrechnungen =
            // Zahlungen mit dokument_id, Eingangsbelege = ohne dokument_id.
            if (string.Equals(quelle, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
                where.Append(" AND z.dokument_id IS NOT NULL");
            else if (string.Equals(quelle, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
                where.Append(" AND z.dokument_id IS NULL");

            where.Append(" ORDER BY z.zahlungsdatum DESC, z.id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;");

            using var cmd = con.CreateCommand();
            cmd.CommandText = where.ToString();
            // top ≤ 0 falls back to 500 and a negative skip to 0, so OFFSET and FETCH always
            // receive valid values.
            cmd.Parameters.AddWithValue("@take", top <= 0 ? 500 : top);
            cmd.Parameters.AddWithValue("@skip", skip < 0 ? 0 : skip);
            cmd.Parameters.AddWithValue("@fid", firmaId);
            if (von.HasValue) cmd.Parameters.AddWithValue("@von", von.Value.Date);
            if (bis.HasValue) cmd.Parameters.Add("@bis", System.Data.SqlDbType.DateTime2).Value = bis.Value.Date.AddDays(1);
            if (bankverbindungId.HasValue) cmd.Parameters.AddWithValue("@bankId", bankverbindungId.Value);
            if (userId.HasValue) cmd.Parameters.AddWithValue("@uid", userId.Value);
            if (!string.IsNullOrWhiteSpace(suchtext)) cmd.Parameters.AddWithValue("@q", "%" + suchtext.Trim() + "%");

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Number, gross amount and partner come from the Dokument columns when DokumentId
                // is set, and from the Beleg columns otherwise.
                var zeilenQuelle = AlsText(r["Quelle"]) ?? "";
                var dokId  = AlsInt(r["DokumentId"]);

                string? belegNr = null;
                decimal? brutto  = null;
                string? partner  = null;

                if (dokId.HasValue)
                {
                    belegNr = AlsText(r["D_Nr"]);
                    brutto  = AlsDecimal(r["D_Brutto"]);
                    var firma   = AlsText(r["D_Firma"]);
                    var vorname = AlsText(r["D_Vorname"]);
                    var nachname= AlsText(r["D_Nachname"]);
                    // For documents the firm name wins. Without it, first and last name are joined
                    // and blank parts are skipped. Example: empty firm, Vorname 'Max', Nachname
                    // NULL gives 'Max', and an all-blank result becomes null.
                    partner = !string.IsNullOrWhiteSpace(firma)
                        ? firma
                        : string.Join(" ", new[] { vorname, nachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (string.IsNullOrWhiteSpace(partner)) partner = null;
                }
                else
                {
                    belegNr = AlsText(r["B_BelegNr"]);
                    brutto  = AlsDecimal(r["B_Brutto"]);
                    partner = AlsText(r["B_Partner"]);
                }

                string? erfasstVon = null;
                var vn = AlsText(r["U_Vorname"]);
                var nn = AlsText(r["U_Nachname"]);
                var bn = AlsText(r["U_Benutzername"]);
                // The full name is used when either part is present, otherwise Benutzername,
                // otherwise null.
                if (!string.IsNullOrWhiteSpace(vn) || !string.IsNullOrWhiteSpace(nn))
                    erfasstVon = string.Join(" ", new[] { vn, nn }.Where(s => !string.IsNullOrWhiteSpace(s)));
                else if (!string.IsNullOrWhiteSpace(bn))
                    erfasstVon = bn;

                Guid? erfasstUid = null;
                var uidRaw = r["ErfasstVonUserId"];
                // userId is converted through its string form, so a value that is not a Guid
                // leaves ErfasstVonUserId null instead of throwing.
                if (uidRaw != DBNull.Value && Guid.TryParse(Convert.ToString(uidRaw), out var uidVal))
                    erfasstUid = uidVal;

                list.Add(new ZahlungseingangUebersichtItem
                {
                    Id = Convert.ToInt32(r["Id"]),
                    Quelle = zeilenQuelle,
                    DokumentId = dokId,
                    EingangbuchId = AlsInt(r["EingangbuchId"]),
                    Zahlungsdatum = AlsDatum(r["Zahlungsdatum"]) ?? DateTime.MinValue,
                    Betrag = AlsDecimal(r["Betrag"]) ?? 0m,
                    Zahlungsart = AlsText(r["Zahlungsart"]),
                    Bemerkung = AlsText(r["Bemerkung"]),
                    BelegNr = belegNr,
                    Partner = partner,
                    RechnungBrutto = brutto,
                    FirmaBankverbindungId = AlsInt(r["FirmaBankverbindungId"]),
                    PaypalKontoId = AlsInt(r["PaypalKontoId"]),
                    ErfasstVonUserId = erfasstUid,
                    ErfasstVon = erfasstVon,
                    ErstelltAm = AlsDatum(r["ErstelltAm"]) ?? DateTime.MinValue,
                    ExternalReferenceKey = AlsText(r["ExternalReferenceKey"]),
                    BezahltGesamt = AlsDecimal(r["BezahltGesamt"]) ?? 0m,
                    KorrekturGesamt = AlsDecimal(r["KorrekturGesamt"]) ?? 0m
                });
            }

            return list;

            // Ergebnis-Spaltenwerte getypt extrahieren (DBNull → null).
            static string? AlsText(object o) => o is DBNull ? (string?)null : Convert.ToString(o);
            static int? AlsInt(object o) => o is DBNull ? (int?)null : Convert.ToInt32(o);
            static decimal? AlsDecimal(object o) => o is DBNull ? (decimal?)null : Convert.ToDecimal(o);
            static DateTime? AlsDatum(object o) => o is DBNull ? (DateTime?)null : Convert.ToDateTime(o);
        }

        // ---------------------------------------------------------
        // Geldfluss-Übersicht: server-seitige Kennzahlen (ohne Speicher-Paging)
        // ---------------------------------------------------------

        /// <summary>
        /// Kennzahlen zur Zahlungseingangs-Übersicht mit denselben Filtern wie
        /// <see cref="GetZahlungseingaengeUebersichtAsync"/>, optional mit Quell-Filter.
        /// Summen zählen nur echte Geldflüsse (siehe <see cref="GeldflussBedingung"/>).
        /// </summary>
        public async Task<ZahlungseingangUebersichtKpi> GetZahlungseingaengeUebersichtKpiAsync(
            DateTime? von = null, DateTime? bis = null,
            int? bankverbindungId = null, Guid? userId = null,
            string? suchtext = null, string? quelle = null)
        {
            // Builds one WHERE text and one FROM/JOIN block and reuses both in the two queries.
            // FilterParameter gives each command the same filter parameters.
            var firmaId = _firmaIdProvider();
            var kpi = new ZahlungseingangUebersichtKpi();

            // The Beleg and Dokument joins are part of the shared block because the search
            // condition refers to b and d columns.
            var where = new StringBuilder(" WHERE z.firma_id = @fid");
            if (von.HasValue)
                where.Append(" AND z.zahlungsdatum >= @von");
            if (bis.HasValue)
                where.Append(" AND z.zahlungsdatum < @bis");
            if (bankverbindungId.HasValue)
                where.Append(" AND z.firma_bankverbindung_id = @bankId");
            if (userId.HasValue)
                where.Append(" AND z.userId = @uid");
            if (!string.IsNullOrWhiteSpace(suchtext))
                where.Append(@" AND (
    z.bemerkung LIKE @q
 OR z.zahlungsart LIKE @q
 OR b.belegNr    LIKE @q
 OR b.zahlungsempfaengerName LIKE @q
 OR CAST(d.Nr AS NVARCHAR(50)) LIKE @q
 OR d.KundeVorname  LIKE @q
 OR d.KundeNachname LIKE @q
 OR d.FirmenNameZusatz LIKE @q
)");
            if (string.Equals(quelle, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
                where.Append(" AND z.dokument_id IS NOT NULL");
            else if (string.Equals(quelle, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
                where.Append(" AND z.dokument_id IS NULL");

            string whereSql = where.ToString();
            const string joins = @"
FROM dbo.[eingangbuch_Zahlungseingaenge] z
LEFT JOIN dbo.[eingangbuch] b ON b.id = z.eingangbuch_id AND b.firma_id = z.firma_id
LEFT JOIN dbo.[Dokumente] d ON d.id = z.dokument_id AND d.firma_id = z.firma_id";

            // Today and the start of the month come from the local clock of this process.
            var heute = DateTime.Today;
            var monatStart = new DateTime(heute.Year, heute.Month, 1);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) Geldfluss-Summen
            using (var cmd = con.CreateCommand())
            {
                // The count covers all filtered rows, while every sum and the Ausgang/Eingang
                // counts include only rows that pass GeldflussBedingung. Example: a payment of 100
                // and a correction of −20, both on Belege, give AnzahlGesamt 2, SummeGesamt 100
                // and AnzahlEingang 1.
                string geldfluss = GeldflussBedingung("z.zahlungsart");
                cmd.CommandText = $@"
SELECT
    COUNT(*)                                                                          AS AnzahlGesamt,
    ISNULL(SUM(CASE WHEN {geldfluss} THEN z.betrag ELSE 0 END), 0)                         AS SummeGesamt,
    ISNULL(SUM(CASE WHEN {geldfluss} AND z.dokument_id IS NOT NULL THEN 1 ELSE 0 END), 0)  AS AnzahlAusgang,
    ISNULL(SUM(CASE WHEN {geldfluss} AND z.dokument_id IS NULL THEN 1 ELSE 0 END), 0)      AS AnzahlEingang,
    ISNULL(SUM(CASE WHEN {geldfluss} AND z.dokument_id IS NOT NULL THEN z.betrag ELSE 0 END), 0) AS SummeAusgang,
    ISNULL(SUM(CASE WHEN {geldfluss} AND z.dokument_id IS NULL THEN z.betrag ELSE 0 END), 0)     AS SummeEingang,
    ISNULL(SUM(CASE WHEN {geldfluss} AND z.zahlungsdatum >= @monatStart THEN z.betrag ELSE 0 END), 0) AS SummeMonat,
    ISNULL(SUM(CASE WHEN {geldfluss} AND z.zahlungsdatum >= @heuteStart AND z.zahlungsdatum < @heuteEnd
                    THEN z.betrag ELSE 0 END), 0)                                     AS SummeHeute,
    MAX(z.zahlungsdatum)                                                              AS LetzteZahlung{joins}{whereSql};";
                FilterParameter(cmd);
                cmd.Parameters.AddWithValue("@monatStart", monatStart);
                cmd.Parameters.AddWithValue("@heuteStart", heute);
                cmd.Parameters.AddWithValue("@heuteEnd", heute.AddDays(1));
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.AnzahlGesamt = r["AnzahlGesamt"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlGesamt"]);
                    kpi.SummeGesamt = r["SummeGesamt"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeGesamt"]);
                    kpi.AnzahlAusgang = r["AnzahlAusgang"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlAusgang"]);
                    kpi.AnzahlEingang = r["AnzahlEingang"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlEingang"]);
                    kpi.SummeAusgang = r["SummeAusgang"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeAusgang"]);
                    kpi.SummeEingang = r["SummeEingang"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeEingang"]);
                    kpi.SummeMonat = r["SummeMonat"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeMonat"]);
                    kpi.SummeHeute = r["SummeHeute"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeHeute"]);
                    // MAX over no rows is NULL, so LetzteZahlung stays null when the filters match
                    // nothing.
                    kpi.LetzteZahlung = r["LetzteZahlung"] != DBNull.Value
                        ? Convert.ToDateTime(r["LetzteZahlung"]) : null;
                }
            }

            // 2) Offen-Kennzahlen je Beleg/Rechnung (nur mit bekanntem Brutto)
            using (var cmd = con.CreateCommand())
            {
                // The inner query keeps one row per distinct item (dokument_id, eingangbuch_id and
                // its totals) among filtered payments with a known gross, where offen = max(brutto
                // − korrektur, 0) − bezahlt. Example: 200, 20, 150 give 30, which counts as open,
                // while ≤ 0.005 counts as paid. SummeOffen adds every value, including negative
                // ones.
                cmd.CommandText = $@"
SELECT
    COUNT(*)                                              AS AnzahlBelege,
    SUM(CASE WHEN gp.offen >  0.005 THEN 1 ELSE 0 END)    AS AnzahlOffen,
    SUM(CASE WHEN gp.offen <= 0.005 THEN 1 ELSE 0 END)    AS AnzahlBezahlt,
    ISNULL(SUM(gp.offen), 0)                              AS SummeOffen
FROM (
    SELECT
        CASE WHEN (bel.brutto - bel.korrektur) < 0 THEN 0 ELSE (bel.brutto - bel.korrektur) END
        - bel.bezahlt AS offen
    FROM (
        SELECT DISTINCT z.dokument_id, z.eingangbuch_id,
               CASE WHEN z.dokument_id IS NOT NULL THEN d.Brutto ELSE b.brutto END AS brutto,
               CASE WHEN z.dokument_id IS NOT NULL
                    THEN (SELECT ISNULL(SUM(CASE WHEN z2.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z2.betrag END), 0) FROM dbo.[{TblZahlungen}] z2
                          WHERE z2.dokument_id = z.dokument_id AND z2.firma_id = @fid)
                    ELSE (SELECT ISNULL(SUM(CASE WHEN z3.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z3.betrag END), 0) FROM dbo.[{TblZahlungen}] z3
                          WHERE z3.eingangbuch_id = z.eingangbuch_id AND z3.firma_id = @fid)
               END AS bezahlt,
               CASE WHEN z.dokument_id IS NOT NULL
                    THEN (SELECT ISNULL(SUM(CASE WHEN z2.zahlungsart = N'Rechnungskorrektur' THEN -z2.betrag ELSE 0 END), 0) FROM dbo.[{TblZahlungen}] z2
                          WHERE z2.dokument_id = z.dokument_id AND z2.firma_id = @fid)
                    ELSE (SELECT ISNULL(SUM(CASE WHEN z3.zahlungsart = N'Rechnungskorrektur' THEN -z3.betrag ELSE 0 END), 0) FROM dbo.[{TblZahlungen}] z3
                          WHERE z3.eingangbuch_id = z.eingangbuch_id AND z3.firma_id = @fid)
               END AS korrektur
        {joins}{whereSql}
          AND (CASE WHEN z.dokument_id IS NOT NULL THEN d.Brutto ELSE b.brutto END) IS NOT NULL
    ) bel
) gp;";
                FilterParameter(cmd);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.AnzahlBelege = r["AnzahlBelege"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlBelege"]);
                    kpi.AnzahlOffen = r["AnzahlOffen"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlOffen"]);
                    kpi.AnzahlBezahlt = r["AnzahlBezahlt"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlBezahlt"]);
                    kpi.SummeOffen = r["SummeOffen"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeOffen"]);
                }
            }

            return kpi;

            // This local function captures the filter arguments. Both commands call it, so they
            // bind the same values for the shared WHERE text. The month and today bounds are added
            // to the first command only.
            void FilterParameter(SqlCommand c)
            {
                c.Parameters.AddWithValue("@fid", firmaId);
                if (von.HasValue) c.Parameters.AddWithValue("@von", von.Value.Date);
                if (bis.HasValue) c.Parameters.Add("@bis", System.Data.SqlDbType.DateTime2).Value = bis.Value.Date.AddDays(1);
                if (bankverbindungId.HasValue) c.Parameters.AddWithValue("@bankId", bankverbindungId.Value);
                if (userId.HasValue) c.Parameters.AddWithValue("@uid", userId.Value);
                if (!string.IsNullOrWhiteSpace(suchtext)) c.Parameters.AddWithValue("@q", "%" + suchtext.Trim() + "%");
            }
        }

        /// <summary>
        /// Geldfluss-Bedingung: Zahlungsart <c>Rechnungskorrektur</c> und
        /// <c>Verrechnung</c> sind keine Zahlungen und zählen nicht in
        /// Geldfluss-Summen.
        /// </summary>
        internal static string GeldflussBedingung(string spalte) =>
            "LTRIM(RTRIM(ISNULL(" + spalte + ", N''))) NOT IN (N'Rechnungskorrektur', N'Verrechnung')";

        /// <summary>
        /// Prebuilt for the CTE-based queries, where the column is s.Zahlungsart. The test trims
        /// and maps NULL to empty, so a NULL Zahlungsart counts as a money flow.
        /// </summary>
        internal static readonly string UebersichtGeldflussBedingung = GeldflussBedingung("s.Zahlungsart");

        /// <summary>
        /// Returns SQL for two CTEs: q holds the filtered payments with display columns and the
        /// all-time paid and correction totals per item, and s adds Offen. Callers append their own
        /// SELECT … FROM s. When mitArtUndKonto is false, the Zahlungsart and account filters are
        /// left out.
        /// </summary>
        private static string UebersichtCte(ZahlungUebersichtAbfrage abfrage, bool mitArtUndKonto)
        {
            var sb = new StringBuilder();
            sb.Append(@"
WITH q AS (
    SELECT
        z.id                       AS Id,
        z.dokument_id              AS DokumentId,
        z.eingangbuch_id           AS EingangbuchId,
        z.zahlungsdatum            AS Zahlungsdatum,
        z.betrag                   AS Betrag,
        z.zahlungsart              AS Zahlungsart,
        z.bemerkung                AS Bemerkung,
        z.firma_bankverbindung_id  AS FirmaBankverbindungId,
        z.paypal_konto_id          AS PaypalKontoId,
        z.userId                   AS ErfasstVonUserId,
        z.erstelltAm               AS ErstelltAm,
        z.external_reference_key   AS ExternalReferenceKey,
        CASE WHEN z.dokument_id IS NOT NULL THEN CAST(d.Nr AS NVARCHAR(100))
             ELSE CAST(b.belegNr AS NVARCHAR(100)) END AS BelegNr,
        CAST(CASE WHEN z.dokument_id IS NOT NULL THEN d.Brutto ELSE b.brutto END AS DECIMAL(19, 4)) AS Brutto,
        CASE WHEN z.dokument_id IS NOT NULL
             THEN COALESCE(NULLIF(LTRIM(RTRIM(d.FirmenNameZusatz)), N''),
                           NULLIF(LTRIM(RTRIM(CONCAT(d.KundeVorname, N' ', d.KundeNachname))), N''))
             ELSE NULLIF(LTRIM(RTRIM(b.zahlungsempfaengerName)), N'') END AS Partner,
        COALESCE(NULLIF(LTRIM(RTRIM(CONCAT(fb.Vorname, N' ', fb.Nachname))), N''),
                 NULLIF(LTRIM(RTRIM(fb.Benutzername)), N'')) AS ErfasstVon,
        CASE WHEN z.dokument_id IS NOT NULL
             THEN (SELECT ISNULL(SUM(CASE WHEN z2.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z2.betrag END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z2
                   WHERE z2.dokument_id = z.dokument_id AND z2.firma_id = z.firma_id)
             ELSE (SELECT ISNULL(SUM(CASE WHEN z3.zahlungsart = N'Rechnungskorrektur' THEN 0 ELSE z3.betrag END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z3
                   WHERE z3.eingangbuch_id = z.eingangbuch_id AND z3.firma_id = z.firma_id)
        END AS BezahltGesamt,
        CASE WHEN z.dokument_id IS NOT NULL
             THEN (SELECT ISNULL(SUM(CASE WHEN z2.zahlungsart = N'Rechnungskorrektur' THEN -z2.betrag ELSE 0 END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z2
                   WHERE z2.dokument_id = z.dokument_id AND z2.firma_id = z.firma_id)
             ELSE (SELECT ISNULL(SUM(CASE WHEN z3.zahlungsart = N'Rechnungskorrektur' THEN -z3.betrag ELSE 0 END), 0) FROM dbo.[eingangbuch_Zahlungseingaenge] z3
                   WHERE z3.eingangbuch_id = z.eingangbuch_id AND z3.firma_id = z.firma_id)
        END AS KorrekturGesamt
    FROM dbo.[eingangbuch_Zahlungseingaenge] z
    LEFT JOIN dbo.[eingangbuch]   b  ON b.id = z.eingangbuch_id AND b.firma_id = z.firma_id
    LEFT JOIN dbo.[Dokumente]    d  ON d.id = z.dokument_id    AND d.firma_id = z.firma_id
    LEFT JOIN dbo.[Firmen_Benutzer] fb ON fb.user_id = z.userId AND fb.firma_id = z.firma_id
    WHERE z.firma_id = @fid");

            // Every condition added here has a matching parameter in UebersichtParameter under the
            // same test. Changing one requires changing the other.
            if (abfrage.Von.HasValue)
                sb.Append(" AND z.zahlungsdatum >= @von");
            if (abfrage.Bis.HasValue)
                sb.Append(" AND z.zahlungsdatum < @bisExklusiv");
            if (abfrage.UserId.HasValue)
                sb.Append(" AND z.userId = @uid");
            if (string.Equals(abfrage.Quelle, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
                sb.Append(" AND z.dokument_id IS NOT NULL");
            else if (string.Equals(abfrage.Quelle, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
                sb.Append(" AND z.dokument_id IS NULL");

            if (mitArtUndKonto)
            {
                // OhneZahlungsart takes precedence over a given Zahlungsart. Both tests trim the
                // column and treat NULL as empty.
                if (abfrage.OhneZahlungsart)
                    sb.Append(" AND LTRIM(RTRIM(ISNULL(z.zahlungsart, N''))) = N''");
                else if (!string.IsNullOrWhiteSpace(abfrage.Zahlungsart))
                    sb.Append(" AND LTRIM(RTRIM(ISNULL(z.zahlungsart, N''))) = @art");
                if (abfrage.BankverbindungId.HasValue)
                    sb.Append(" AND z.firma_bankverbindung_id = @bankId");
                if (abfrage.PaypalKontoId.HasValue)
                    sb.Append(" AND z.paypal_konto_id = @paypalId");
                // OhneKonto is added independently of the account ids. Combined with one of them,
                // it matches no rows.
                if (abfrage.OhneKonto)
                    sb.Append(" AND z.firma_bankverbindung_id IS NULL AND z.paypal_konto_id IS NULL");
            }

            if (!string.IsNullOrWhiteSpace(abfrage.Suchtext))
            {
                sb.Append(@" AND (
        z.bemerkung LIKE @q
     OR z.zahlungsart LIKE @q
     OR CAST(b.belegNr AS NVARCHAR(100)) LIKE @q
     OR b.zahlungsempfaengerName LIKE @q
     OR CAST(d.Nr AS NVARCHAR(100)) LIKE @q
     OR d.FirmenNameZusatz LIKE @q
     OR CONCAT(d.KundeVorname, N' ', d.KundeNachname) LIKE @q");
                // The amount test is added only when SuchBetrag yields a value.
                // UebersichtParameter makes the same call to decide whether to bind @qBetrag.
                if (ZahlungUebersichtAuswertung.SuchBetrag(abfrage.Suchtext).HasValue)
                    sb.Append(@"
     OR ABS(z.betrag) = @qBetrag");
                sb.Append(@"
    )");
            }

            // Offen is NULL when the gross is unknown. Otherwise it is max(Brutto −
            // KorrekturGesamt, 0) − BezahltGesamt, which is negative for overpaid items. Example:
            // Brutto 100, correction 0, paid 120 give −20.
            sb.Append(@"
),
s AS (
    SELECT q.*,
           CASE WHEN q.Brutto IS NULL THEN NULL
                ELSE (CASE WHEN q.Brutto - q.KorrekturGesamt < 0 THEN 0 ELSE q.Brutto - q.KorrekturGesamt END) - q.BezahltGesamt
           END AS Offen
    FROM q
)
");
            return sb.ToString();
        }

        private static void UebersichtParameter(Microsoft.Data.SqlClient.SqlCommand cmd, ZahlungUebersichtAbfrage abfrage, int firmaId, bool mitArtUndKonto)
        {
            cmd.Parameters.AddWithValue("@fid", firmaId);
            // Dates are bound as DateTime2 with the time dropped. The upper bound is one day after
            // Bis, so the whole Bis day is included.
            if (abfrage.Von.HasValue)
                cmd.Parameters.Add("@von", System.Data.SqlDbType.DateTime2).Value = abfrage.Von.Value.Date;
            if (abfrage.Bis.HasValue)
                cmd.Parameters.Add("@bisExklusiv", System.Data.SqlDbType.DateTime2).Value = abfrage.Bis.Value.Date.AddDays(1);
            if (abfrage.UserId.HasValue)
                cmd.Parameters.AddWithValue("@uid", abfrage.UserId.Value);
            if (mitArtUndKonto)
            {
                // This mirrors the CTE: @art is bound only when the CTE used it, that is, when
                // OhneZahlungsart is off.
                if (!abfrage.OhneZahlungsart && !string.IsNullOrWhiteSpace(abfrage.Zahlungsart))
                    cmd.Parameters.Add("@art", SqlDbType.NVarChar, 200).Value = abfrage.Zahlungsart.Trim();
                if (abfrage.BankverbindungId.HasValue)
                    cmd.Parameters.AddWithValue("@bankId", abfrage.BankverbindungId.Value);
                if (abfrage.PaypalKontoId.HasValue)
                    cmd.Parameters.AddWithValue("@paypalId", abfrage.PaypalKontoId.Value);
            }
            if (!string.IsNullOrWhiteSpace(abfrage.Suchtext))
            {
                // LIKE wildcards are escaped with brackets, with [ handled first so the later
                // brackets are not escaped again. Example: "50%" becomes "%50[%]%" and matches
                // text that contains 50% literally.
                var suchtext = abfrage.Suchtext.Trim()
                    .Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
                cmd.Parameters.Add("@q", SqlDbType.NVarChar, 400).Value = "%" + suchtext + "%";
                var suchBetrag = ZahlungUebersichtAuswertung.SuchBetrag(abfrage.Suchtext);
                // The absolute value is bound because the CTE compares ABS(z.betrag), so searching
                // 12.50 or -12.50 finds payments of either sign.
                if (suchBetrag.HasValue)
                    cmd.Parameters.Add("@qBetrag", SqlDbType.Decimal).Value = Math.Abs(suchBetrag.Value);
            }
        }

        /// <summary>Status-Bedingung (Rest/Ausgeglichen) gegen die s-Spalten;
        /// leer, wenn der Filter „Alle" steht.</summary>
        private static string UebersichtStatusBedingung(ZahlungUebersichtAbfrage abfrage)
        {
            // Returns a bare condition without WHERE or AND, so callers can attach it either way.
            // Any other Status, including null, gives no filter.
            if (string.Equals(abfrage.Status, "Rest", StringComparison.OrdinalIgnoreCase))
                return "s.Offen > 0.005";
            if (string.Equals(abfrage.Status, "Ausgeglichen", StringComparison.OrdinalIgnoreCase))
                return "s.Offen <= 0.005";
            return string.Empty;
        }

        /// <summary>ORDER BY gegen die s-Spalten — siehe
        /// <see cref="ZahlungUebersichtSortierung"/>; jede Richtung mit
        /// tragfähigem Kettenende (Zahlungsdatum, Id).</summary>
        private static string UebersichtSortierung(ZahlungUebersichtAbfrage abfrage)
        {
            // Aufsteigend sets the direction of the chosen key. ZahlungsdatumFallend sorts by date
            // and id only, both in that same direction.
            string ri = abfrage.Aufsteigend ? "ASC" : "DESC";
            if (abfrage.Sortierung == ZahlungUebersichtSortierung.ZahlungsdatumFallend)
                return "s.Zahlungsdatum " + ri + ", s.Id " + ri;

            // BelegNr ist Text: numerische Belegnummern zuerst und numerisch
            // sortieren, sonst Textsortierung.
            string spalte = abfrage.Sortierung switch
            {
                ZahlungUebersichtSortierung.Quelle =>
                    "CASE WHEN s.DokumentId IS NOT NULL THEN 0 ELSE 1 END " + ri,
                ZahlungUebersichtSortierung.BelegNr =>
                    "CASE WHEN TRY_CONVERT(BIGINT, s.BelegNr) IS NULL THEN 1 ELSE 0 END " + ri + ", " +
                    "TRY_CONVERT(BIGINT, s.BelegNr) " + ri + ", ISNULL(s.BelegNr, N'') " + ri,
                ZahlungUebersichtSortierung.Partner => "ISNULL(s.Partner, N'') " + ri,
                ZahlungUebersichtSortierung.Betrag => "s.Betrag " + ri,
                ZahlungUebersichtSortierung.Zahlungsart => "ISNULL(s.Zahlungsart, N'') " + ri,
                ZahlungUebersichtSortierung.Konto => "s.FirmaBankverbindungId " + ri + ", s.PaypalKontoId " + ri,
                ZahlungUebersichtSortierung.Offen or ZahlungUebersichtSortierung.Status => "s.Offen " + ri,
                ZahlungUebersichtSortierung.Brutto => "s.Brutto " + ri,
                ZahlungUebersichtSortierung.Bezahlt => "s.BezahltGesamt " + ri,
                ZahlungUebersichtSortierung.Bemerkung => "ISNULL(CAST(s.Bemerkung AS NVARCHAR(400)), N'') " + ri,
                ZahlungUebersichtSortierung.ErfasstVon => "ISNULL(s.ErfasstVon, N'') " + ri,
                ZahlungUebersichtSortierung.ErstelltAm => "s.ErstelltAm " + ri,
                _ => "s.Zahlungsdatum " + ri
            };
            // The fixed Zahlungsdatum DESC, Id DESC tail makes the order total, so OFFSET paging
            // does not repeat or skip rows when the main key ties. Example for BelegNr ascending:
            // '7', '12', then 'A-3', with numeric values first and in numeric order.
            return spalte + ", s.Zahlungsdatum DESC, s.Id DESC";
        }

        /// <summary>
        /// Übersichts-Seite als <see cref="ZahlungUebersichtErgebnis"/>: eine
        /// server-seitig gefilterte, sortierte und geblätterte Seite der Zahlungen,
        /// optional mit Kennzahlen (Geldfluss- und Offen-Kennzahlen) und Gruppen
        /// je Zahlungsart/Bankverbindung/PayPal-Konto. Alle Abfragen bauen auf
        /// derselben CTE auf (<see cref="UebersichtCte"/>); die Gruppen ignorieren
        /// den Zahlungsart-/Kontofilter.
        /// </summary>
        public async Task<ZahlungUebersichtErgebnis> GetZahlungseingaengeUebersichtErgebnisAsync(
            ZahlungUebersichtAbfrage abfrage,
            int top, int skip,
            bool mitKennzahlen)
        {
            // A null query object is replaced by a default one, so every filter falls back to its
            // default.
            if (abfrage == null) abfrage = new ZahlungUebersichtAbfrage();
            var firmaId = _firmaIdProvider();
            var ergebnis = new ZahlungUebersichtErgebnis();
            // The status condition is computed once and applied to the page, the key figures and
            // the groups alike.
            string status = UebersichtStatusBedingung(abfrage);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // --- SELECT 1: Seite (Top oder Ohne Anzahl, server-seitig sortiert) ---
            {
                // With top ≤ 0 only OFFSET is emitted, and every remaining row is returned.
                string fetch = top > 0
                    ? " OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY"
                    : " OFFSET @skip ROWS";

                using var cmd = con.CreateCommand();
                cmd.CommandText =
                    UebersichtCte(abfrage, mitArtUndKonto: true)
                    + "SELECT s.* FROM s"
                    + (status.Length > 0 ? " WHERE " + status : string.Empty)
                    + " ORDER BY " + UebersichtSortierung(abfrage) + fetch + ";";
                UebersichtParameter(cmd, abfrage, firmaId, mitArtUndKonto: true);
                // A negative skip is clamped to 0.
                cmd.Parameters.AddWithValue("@skip", Math.Max(0, skip));
                if (top > 0) cmd.Parameters.AddWithValue("@take", top);

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // Quelle is derived here from DokumentId rather than read from SQL.
                    var dokId = AlsInt(r["DokumentId"]);
                    Guid? erfasstUid = null;
                    var uidRaw = r["ErfasstVonUserId"];
                    if (uidRaw != DBNull.Value && Guid.TryParse(Convert.ToString(uidRaw), out var uidVal))
                        erfasstUid = uidVal;
                    // An EingangbuchId of 0 is exposed as null.
                    var eingangbuchId = AlsInt(r["EingangbuchId"]);
                    var zeile = new ZahlungseingangUebersichtItem
                    {
                        Id = Convert.ToInt32(r["Id"]),
                        Quelle = dokId.HasValue ? "Ausgangsrechnung" : "Eingangsbeleg",
                        DokumentId = dokId,
                        EingangbuchId = eingangbuchId is int eid && eid > 0 ? eid : null,
                        Zahlungsdatum = AlsDatum(r["Zahlungsdatum"]) ?? DateTime.MinValue,
                        Betrag = AlsDecimal(r["Betrag"]) ?? 0m,
                        Zahlungsart = AlsText(r["Zahlungsart"]),
                        Bemerkung = AlsText(r["Bemerkung"]),
                        BelegNr = AlsText(r["BelegNr"]),
                        Partner = AlsText(r["Partner"]),
                        RechnungBrutto = AlsDecimal(r["Brutto"]),
                        FirmaBankverbindungId = AlsInt(r["FirmaBankverbindungId"]),
                        PaypalKontoId = AlsInt(r["PaypalKontoId"]),
                        ErfasstVonUserId = erfasstUid,
                        ErfasstVon = AlsText(r["ErfasstVon"]),
                        ErstelltAm = AlsDatum(r["ErstelltAm"]) ?? DateTime.MinValue,
                        ExternalReferenceKey = AlsText(r["ExternalReferenceKey"]),
                        BezahltGesamt = AlsDecimal(r["BezahltGesamt"]) ?? 0m,
                        KorrekturGesamt = AlsDecimal(r["KorrekturGesamt"]) ?? 0m
                    };
                    // ZahlungUebersichtAuswertung.SetzeStatus runs on the finished row before it
                    // is added.
                    ZahlungUebersichtAuswertung.SetzeStatus(zeile);
                    ergebnis.Zeilen.Add(zeile);
                }
            }

            // Without key figures the method returns after the page query, leaving Kpi and Gruppen
            // as the new result object set them.
            if (!mitKennzahlen)
                return ergebnis;

            // --- Kennzahlen: EINE Abfrage über dieselbe gefilterte Arbeitsliste ---
            var kpi = new ZahlungseingangUebersichtKpi();
            // Month start and today's bounds are taken from the local clock once, for the
            // key-figure query.
            var heute = DateTime.Today;

            {
                using var cmd = con.CreateCommand();
                // These are the same aggregates as in GetZahlungseingaengeUebersichtKpiAsync,
                // computed over s so the status filter applies too, plus SummeHeuteAusgang for
                // today's document payments.
                cmd.CommandText =
                    UebersichtCte(abfrage, mitArtUndKonto: true) +
                    $@"
SELECT
    COUNT(*)                                                                          AS AnzahlGesamt,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} THEN s.Betrag ELSE 0 END), 0)                         AS SummeGesamt,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.DokumentId IS NOT NULL THEN 1 ELSE 0 END), 0)   AS AnzahlAusgang,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.DokumentId IS NULL THEN 1 ELSE 0 END), 0)       AS AnzahlEingang,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.DokumentId IS NOT NULL THEN s.Betrag ELSE 0 END), 0) AS SummeAusgang,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.DokumentId IS NULL THEN s.Betrag ELSE 0 END), 0)     AS SummeEingang,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.Zahlungsdatum >= @monatStart THEN s.Betrag ELSE 0 END), 0) AS SummeMonat,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.Zahlungsdatum >= @heuteStart AND s.Zahlungsdatum < @heuteEnd
                    THEN s.Betrag ELSE 0 END), 0)                                     AS SummeHeute,
    ISNULL(SUM(CASE WHEN {UebersichtGeldflussBedingung} AND s.DokumentId IS NOT NULL AND s.Zahlungsdatum >= @heuteStart AND s.Zahlungsdatum < @heuteEnd
                    THEN s.Betrag ELSE 0 END), 0)                                     AS SummeHeuteAusgang,
    MAX(s.Zahlungsdatum)                                                              AS LetzteZahlung
FROM s" + (status.Length > 0 ? " WHERE " + status : string.Empty) + ";";
                UebersichtParameter(cmd, abfrage, firmaId, mitArtUndKonto: true);
                cmd.Parameters.AddWithValue("@monatStart", new DateTime(heute.Year, heute.Month, 1));
                cmd.Parameters.AddWithValue("@heuteStart", heute);
                cmd.Parameters.AddWithValue("@heuteEnd", heute.AddDays(1));
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // COUNT and the ISNULL-wrapped sums never return NULL, so they are converted
                    // without a DBNull check. Only LetzteZahlung can be NULL.
                    kpi.AnzahlGesamt = Convert.ToInt32(r["AnzahlGesamt"]);
                    kpi.SummeGesamt = Convert.ToDecimal(r["SummeGesamt"]);
                    kpi.AnzahlAusgang = Convert.ToInt32(r["AnzahlAusgang"]);
                    kpi.AnzahlEingang = Convert.ToInt32(r["AnzahlEingang"]);
                    kpi.SummeAusgang = Convert.ToDecimal(r["SummeAusgang"]);
                    kpi.SummeEingang = Convert.ToDecimal(r["SummeEingang"]);
                    kpi.SummeMonat = Convert.ToDecimal(r["SummeMonat"]);
                    kpi.SummeHeute = Convert.ToDecimal(r["SummeHeute"]);
                    kpi.SummeHeuteAusgang = Convert.ToDecimal(r["SummeHeuteAusgang"]);
                    kpi.LetzteZahlung = r["LetzteZahlung"] != DBNull.Value
                        ? Convert.ToDateTime(r["LetzteZahlung"]) : null;
                }
            }

            // Offen-Kennzahlen: je Beleg/Rechnung einmal (DISTINCT), nur mit
            // bekanntem Brutto.
            {
                using var cmd = con.CreateCommand();
                // DISTINCT collapses the payments of one item: documents are identified by
                // DokumentId with a NULL BelegId, and Belege by BelegId with a NULL DokumentId.
                // Offen is the same on every payment of an item, so each item counts once.
                // SummeOffen adds only amounts above 0.005.
                cmd.CommandText =
                    UebersichtCte(abfrage, mitArtUndKonto: true) +
                    @"
SELECT
    COUNT(*)                                                           AS AnzahlBelege,
    ISNULL(SUM(CASE WHEN x.Offen >  0.005 THEN 1 ELSE 0 END), 0)       AS AnzahlOffen,
    ISNULL(SUM(CASE WHEN x.Offen <= 0.005 THEN 1 ELSE 0 END), 0)       AS AnzahlBezahlt,
    ISNULL(SUM(CASE WHEN x.Offen >  0.005 THEN x.Offen ELSE 0 END), 0) AS SummeOffen
FROM (
    SELECT DISTINCT s.DokumentId, CASE WHEN s.DokumentId IS NULL THEN s.EingangbuchId END AS BelegId, s.Offen
    FROM s
    WHERE s.Brutto IS NOT NULL" + (status.Length > 0 ? " AND " + status : string.Empty) + @"
) x;";
                UebersichtParameter(cmd, abfrage, firmaId, mitArtUndKonto: true);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.AnzahlBelege = Convert.ToInt32(r["AnzahlBelege"]);
                    kpi.AnzahlOffen = Convert.ToInt32(r["AnzahlOffen"]);
                    kpi.AnzahlBezahlt = Convert.ToInt32(r["AnzahlBezahlt"]);
                    kpi.SummeOffen = Convert.ToDecimal(r["SummeOffen"]);
                }
            }
            ergebnis.Kpi = kpi;

            // --- Gruppen: ohne Zahlungsart-/Kontofilter, eine Zeile je Kombination ---
            ergebnis.Gruppen = new List<ZahlungUebersichtGruppe>();
            {
                using var cmd = con.CreateCommand();
                // Built with mitArtUndKonto false, so the groups cover every Zahlungsart and
                // account combination under the remaining filters. Zahlungsart is trimmed and NULL
                // is grouped with empty. Summe includes corrections because GeldflussBedingung is
                // not applied.
                cmd.CommandText =
                    UebersichtCte(abfrage, mitArtUndKonto: false) +
                    @"
SELECT LTRIM(RTRIM(ISNULL(s.Zahlungsart, N''))) AS Zahlungsart,
       s.FirmaBankverbindungId, s.PaypalKontoId,
       COUNT(*) AS Anzahl, ISNULL(SUM(s.Betrag), 0) AS Summe
FROM s" + (status.Length > 0 ? " WHERE " + status : string.Empty) + @"
GROUP BY LTRIM(RTRIM(ISNULL(s.Zahlungsart, N''))), s.FirmaBankverbindungId, s.PaypalKontoId;";
                UebersichtParameter(cmd, abfrage, firmaId, mitArtUndKonto: false);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    ergebnis.Gruppen.Add(new ZahlungUebersichtGruppe
                    {
                        Zahlungsart = r["Zahlungsart"] == DBNull.Value ? string.Empty : Convert.ToString(r["Zahlungsart"]),
                        BankverbindungId = r["FirmaBankverbindungId"] != DBNull.Value ? Convert.ToInt32(r["FirmaBankverbindungId"]) : null,
                        PaypalKontoId = r["PaypalKontoId"] != DBNull.Value ? Convert.ToInt32(r["PaypalKontoId"]) : null,
                        Anzahl = Convert.ToInt32(r["Anzahl"]),
                        Summe = Convert.ToDecimal(r["Summe"])
                    });
                }
            }

            return ergebnis;

            // Ergebnissatz-Zellen getypt extrahieren (DBNull → null).
            static string? AlsText(object o) => o is DBNull ? (string?)null : Convert.ToString(o);
            static int? AlsInt(object o) => o is DBNull ? (int?)null : Convert.ToInt32(o);
            static decimal? AlsDecimal(object o) => o is DBNull ? (decimal?)null : Convert.ToDecimal(o);
            static DateTime? AlsDatum(object o) => o is DBNull ? (DateTime?)null : Convert.ToDateTime(o);
        }



        // =========================================================
        //   BankStatement-Support: Bankkonto-Sichten
        // =========================================================

        /// <summary>
        /// Listet alle <see cref="BelegModel"/>, zu denen mindestens ein Zahlungseingang
        /// mit der gegebenen Bankverbindung existiert — also die
        /// "G/V-Buch-Sicht" des Bankkontos.
        /// </summary>
        public async Task<IReadOnlyList<BelegModel>> GetBelegeByBankverbindungAsync(int bankverbindungId)
        {
            // EXISTS returns each Beleg once, however many of its payments use the account.
            var ctx = GetCtx();
            var list = new List<BelegModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Belege gelten als "dieser Bankverbindung zugeordnet", wenn mind. eine
            // ihrer Zahlungseingänge diese Bankverbindung referenziert.
            cmd.CommandText = @"
SELECT b.*
FROM dbo.[eingangbuch] b
WHERE b.firma_id = @firma_id
  AND EXISTS (
      SELECT 1
      FROM dbo.[eingangbuch_Zahlungseingaenge] z
      WHERE z.eingangbuch_id = b.id
        AND z.firma_bankverbindung_id = @bankId)
ORDER BY b.rechnungsdatum DESC, b.id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@bankId", bankverbindungId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<BelegModel>(r));

            return list;
        }

        /// <summary>
        /// Alle <see cref="ZahlungseingangModel"/> mit der gegebenen Bankverbindung —
        /// die "Bank-Sicht" des Kontos.
        /// </summary>
        public async Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungenByBankverbindungAsync(
            int bankverbindungId,
            DateTime? von = null,
            DateTime? bis = null)
        {
            var ctx = GetCtx();
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            var sql = new System.Text.StringBuilder();
            sql.Append(@"
SELECT z.*
FROM dbo.[eingangbuch_Zahlungseingaenge] z
WHERE z.firma_id = @firma_id
  AND z.firma_bankverbindung_id = @bankId");
            // Same inclusive date rule as elsewhere: von from midnight, bis moved to the next
            // midnight and compared with <.
            if (von.HasValue) sql.Append(" AND z.zahlungsdatum >= @von");
            if (bis.HasValue) sql.Append(" AND z.zahlungsdatum < @bis");
            sql.Append(" ORDER BY z.zahlungsdatum DESC, z.id DESC;");

            cmd.CommandText = sql.ToString();
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@bankId", bankverbindungId);
            if (von.HasValue) cmd.Parameters.AddWithValue("@von", von.Value.Date);
            if (bis.HasValue) cmd.Parameters.Add("@bis", System.Data.SqlDbType.DateTime2).Value = bis.Value.Date.AddDays(1);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));

            return list;
        }

        /// <summary>
        /// KPI-Aggregate zum Bankkonto-Header (Summe der Zahlungen, Monatssumme,
        /// letzte Zahlung, offene und überfällige Belege).
        /// </summary>
        public async Task<BankkontoUebersichtKpi> GetBankverbindungKpisAsync(int bankverbindungId)
        {
            var ctx = GetCtx();
            var kpi = new BankkontoUebersichtKpi { BankverbindungId = bankverbindungId };

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) Summe der Bank-Zahlungen
            using (var cmd = con.CreateCommand())
            {
                // The sums cover every payment on the account, corrections included, because no
                // Zahlungsart condition is applied.
                cmd.CommandText = @"
SELECT
    ISNULL(SUM(z.betrag), 0)                                           AS SummeBezahlt,
    MAX(z.zahlungsdatum)                                               AS LetzteZahlung,
    ISNULL(SUM(CASE WHEN z.zahlungsdatum >= @monatStart
                    THEN z.betrag ELSE 0 END), 0)                      AS SummeMonat
FROM dbo.[eingangbuch_Zahlungseingaenge] z
WHERE z.firma_id = @firma_id AND z.firma_bankverbindung_id = @bankId;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@bankId", bankverbindungId);
                // The month start is built from the local date.
                cmd.Parameters.AddWithValue("@monatStart", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.SummeBezahlt = r["SummeBezahlt"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeBezahlt"]);
                    kpi.LetzteZahlung = r["LetzteZahlung"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["LetzteZahlung"]);
                    kpi.SummeZahlungenLaufenderMonat = r["SummeMonat"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeMonat"]);
                }
            }

            // 2) Offen- und Überfällig-Summen — auf Basis der Beleg-Bezahlt-Flags
            //    ('Bezahlt' = 0 UND die Belege ordnen sich diesem Konto zu).
            using (var cmd = con.CreateCommand())
            {
                // These figures use the Beleg rows with at least one payment on the account, and
                // rely on the stored Bezahlt flag and OffenerBetrag rather than on payment sums.
                // Example: Bezahlt 0, OffenerBetrag 80, FaelligAm yesterday add 80 to both
                // SummeOffen and SummeUeberfaellig.
                cmd.CommandText = @"
SELECT
    COUNT(*)                                                                       AS AnzahlRechnungen,
    ISNULL(SUM(CASE WHEN b.Bezahlt = 0 THEN b.OffenerBetrag ELSE 0 END), 0)       AS SummeOffen,
    ISNULL(SUM(CASE WHEN b.Bezahlt = 0 AND b.FaelligAm < @heute
                    THEN b.OffenerBetrag ELSE 0 END), 0)                           AS SummeUeberfaellig,
    SUM(CASE WHEN b.Bezahlt = 0 AND b.FaelligAm < @heute THEN 1 ELSE 0 END)       AS AnzahlUeberfaellig
FROM dbo.[eingangbuch] b
WHERE b.firma_id = @firma_id
  AND EXISTS (
      SELECT 1 FROM dbo.[eingangbuch_Zahlungseingaenge] z
      WHERE z.eingangbuch_id = b.id AND z.firma_bankverbindung_id = @bankId);";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@bankId", bankverbindungId);
                cmd.Parameters.AddWithValue("@heute", DateTime.Today);
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.AnzahlRechnungen = r["AnzahlRechnungen"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlRechnungen"]);
                    kpi.SummeOffen = r["SummeOffen"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeOffen"]);
                    kpi.SummeUeberfaellig = r["SummeUeberfaellig"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeUeberfaellig"]);
                    // AnzahlUeberfaellig has no ISNULL, so it is NULL when no Beleg matches. The
                    // check maps that case to 0.
                    kpi.AnzahlUeberfaellig = r["AnzahlUeberfaellig"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlUeberfaellig"]);
                }
            }

            return kpi;
        }


        // ★ Freigabe-Verlauf (Audit-Log, vgl. eingangbuch_Zahlungseingaenge)
        private const string TblFreigabeVerlauf = "eingangbuch_FreigabeVerlauf";

        // ============================================================
        // ★ Freigabe-Verlauf (Audit-Log)
        // ============================================================

        public async Task<FreigabeVerlaufModel> AddFreigabeVerlaufAsync(FreigabeVerlaufModel eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));

            var ctx = GetCtx();
            // The firma comes from the context. The user is not copied onto the entry here.
            eintrag.FirmaId = ctx.firma_id;
            // An ErstelltAm left at DateTime.MinValue becomes the current UTC time.
            if (eintrag.ErstelltAm <= DateTime.MinValue) eintrag.ErstelltAm = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<FreigabeVerlaufModel>(con, TblFreigabeVerlauf);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, eintrag, ctx);

            var idObj = await cmd.ExecuteScalarAsync();
            // The generated key is read with Convert.ToInt64, as a 64-bit integer, before it is
            // written back as id.
            SqlModelMapper.TrySet(eintrag, "id", Convert.ToInt64(idObj));

            return eintrag;
        }

        public async Task<ObservableCollection<FreigabeVerlaufModel>> GetFreigabeVerlaufByBelegIdAsync(int eingangbuchId)
        {
            var list = new List<FreigabeVerlaufModel>();
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Returns one Beleg's entries in chronological order, with id breaking ties between
            // equal timestamps.
            cmd.CommandText = @"
SELECT * FROM dbo.[eingangbuch_FreigabeVerlauf]
WHERE eingangbuch_id=@id AND firma_id=@firma
ORDER BY erstellt_am ASC, id ASC;";

            cmd.Parameters.AddWithValue("@id", eingangbuchId);
            cmd.Parameters.AddWithValue("@firma", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<FreigabeVerlaufModel>(r));

            return new ObservableCollection<FreigabeVerlaufModel>(list);
        }
    }
}
