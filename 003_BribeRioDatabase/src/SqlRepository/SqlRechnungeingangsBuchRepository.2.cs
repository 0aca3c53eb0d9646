/*
 * Stores and reads inbound invoices (table eingangbuch) for one company on SQL Server, along with
 * their entry lines, expense categories, EÜR accounts, payments, approval history and the payment
 * overview and KPI reports. Each query or command runs on a connection that the factory creates
 * for that call and that is disposed when the call ends. Most methods first call GetCtx, which
 * fails without a user id, and then limit every statement to that company's firma_id. Inserts and
 * updates use plans from SqlAutoCommandBuilder; the insert's scalar result is written back into
 * the model as its id. Rows are turned into models through SqlModelMapper.Map. Payment writes are
 * passed to the optional ledger writer only after the SQL statement has finished.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Belege;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Every field is readonly and set once, and the context is fetched again on each call, so the
    /// latest company and user are used even when one instance lives long.
    /// </summary>
    public class SqlRechnungeingangsBuchRepository : IRechnungeingangsBuchRepository
    {
        /// <summary>
        /// Called once per database operation. UpsertBelegAsync and EnsureRemoteBelegIdAsync reach
        /// the database through other methods, so one logical call may open several connections in
        /// turn.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read again on every GetCtx call and never cached. A company switch takes effect on the
        /// next method call without building a new repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Must give a non-empty Guid whenever GetCtx runs, or that method throws before it touches
        /// the database.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Shared by all methods of this instance; each insert or update asks it for a plan against
        /// the open connection and the table name given.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        // ★ Optionaler Zahlungs-Ledger-Schreiber (nur die separate Zahlungsseingang-Tabelle,
        //   nicht dokumente). Kann null sein.
        private readonly IZahlungsledgerSchreiber _spiegel;

        // ---- tables
        private const string TblBeleg = "eingangbuch";
        /// <summary>
        /// Several queries below spell the table names out literally instead of using these
        /// constants, so changing a constant alone does not retarget those queries.
        /// </summary>
        private const string TblLines = "eingangbuch_EntryLines";

        private const string TblKat = "AusgabenKategorien";
        private const string TblKonto = "EurKonto";
        /// <summary>
        /// Holds payments on inbound invoices (eingangbuch_id) and on outgoing invoices
        /// (dokument_id); the overview and delete logic tell the two apart by which of these
        /// columns is filled.
        /// </summary>
        private const string TblZahlungen = "eingangbuch_Zahlungseingaenge";

        // ★ Freigabe-Verlauf (Audit-Log, vgl. eingangbuch_Zahlungseingaenge)
        private const string TblFreigabeVerlauf = "eingangbuch_FreigabeVerlauf";

        /// <summary>
        /// The optional mirror writer defaults to null; payment methods then write only to their
        /// own table.
        /// </summary>
        public SqlRechnungeingangsBuchRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider,
            IZahlungsledgerSchreiber spiegel = null)
        {
            // The three providers are required because every method depends on them, so a missing
            // one fails here at construction instead of on first use.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
            // A null mirror is allowed; each payment method checks it before calling.
            _spiegel = spiegel; // optional, null = Spiegel aus
        }

        // ============================================================
        // ✅ Context HARD
        // ============================================================
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            // Only the user id is checked; the company id is used exactly as the provider returns
            // it.
            var firma_id = _firmaIdProvider();
            var uid = _userIdProvider();
            // A null id and Guid.Empty are both treated as "not logged in", so both throw.
            if (!uid.HasValue || uid.Value == Guid.Empty)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            // The context carries the company and user into the builder's FillParams calls as well
            // as into the hand-written queries.
            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, uid.Value);
        }

        // ============================================================
        // ✅ BelegModel CRUD
        // ============================================================

        public async Task<BelegModel> AddBelegAsync(BelegModel beleg)
        {
            // Inserts a new inbound invoice and returns the same instance with its new id. It
            // stamps the current company and user onto the model and fills unset dates before
            // building the insert.
            if (beleg == null) throw new ArgumentNullException(nameof(beleg));

            var ctx = GetCtx();
            // Any FirmaId already on the model is overwritten, so the row always lands in the
            // company of the current context.
            beleg.FirmaId = ctx.firma_id;

            // ✅ Min Datum (SQL DATE) sichern, falls Model nicht gesetzt wurde
            if (beleg.Lieferdatum <= DateTime.MinValue)
                beleg.Lieferdatum = new DateTime(1900, 1, 1);

            // A null Zahlungsdatum stays null; only a value that was set to the DateTime default
            // is replaced.
            if (beleg.Zahlungsdatum.HasValue && beleg.Zahlungsdatum.Value <= DateTime.MinValue)
                beleg.Zahlungsdatum = new DateTime(1900, 1, 1);

            // Unlike the other dates, an unset creation date becomes the current local time rather
            // than 1900-01-01.
            if (beleg.Erstelltdatum <= DateTime.MinValue)
                beleg.Erstelltdatum = DateTime.Now;

            // The <= MinValue test only matches default(DateTime), so any real date passes through
            // unchanged.
            if (beleg.Rechnungsdatum <= DateTime.MinValue)
                beleg.Rechnungsdatum = new DateTime(1900, 1, 1);

            if (beleg.FaelligAm <= DateTime.MinValue)
                beleg.FaelligAm = new DateTime(1900, 1, 1);

            // TrySet für UserId (falls im Model vorhanden)
            SqlModelMapper.TrySet(beleg, "UserId", ctx.UserId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan carries the SQL and the parameter filling for this table; its result is
            // read as a scalar just below.
            var plan = await _builder.BuildInsertAsync<BelegModel>(con, TblBeleg);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // Parameters come from the model's values plus the context; the model was adjusted
            // above, so the fixed dates and company go into the row.
            plan.FillParams(cmd, beleg, ctx);

            // The insert's scalar result is the new row's id.
            var idObj = await cmd.ExecuteScalarAsync();
            // Convert.ToInt32 turns a null scalar into 0 but throws on DBNull, so a statement that
            // returns no id either leaves id 0 or fails here.
            SqlModelMapper.TrySet(beleg, "id", Convert.ToInt32(idObj));

            return beleg;
        }
        /// <summary>
        /// Updates an existing invoice by its id within the current company and returns the same
        /// instance. The id is read by name through SqlModelMapper, so a model without a positive
        /// id throws before a connection is opened.
        /// </summary>
        public async Task<BelegModel> UpdateBelegAsync(BelegModel beleg)
        {
            if (beleg == null) throw new ArgumentNullException(nameof(beleg));

            var ctx = GetCtx();
            beleg.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(beleg, "UserId", ctx.UserId);

            var idVal = SqlModelMapper.GetValue(beleg, "id");
            // A null id becomes 0 and so fails the check below; a positive id is needed for the
            // WHERE clause of the update plan.
            var id = Convert.ToInt32(idVal ?? 0);
            if (id <= 0) throw new InvalidOperationException("Beleg hat keine gültige Id für Update.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan matches on id and firma_id, so a row of another company is not changed even
            // when the id exists.
            var plan = await _builder.BuildUpdateAsync<BelegModel>(con, TblBeleg, whereId: "id", firmaIdColumn: "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // The id is passed separately from the model because it goes into the WHERE clause,
            // not the SET list.
            plan.FillParams(cmd, beleg, ctx, id);
            // The affected-row count is not read, so the method returns the model whether or not a
            // row matched.
            await cmd.ExecuteNonQueryAsync();

            return beleg;
        }

        /// <summary>Block-Update: setzt an den übergebenen Belegen die angegebenen Werte
        /// (Feldname → Wert, Spaltenname über eine Whitelist aufgelöst).
        /// Es werden nur Belege der aktuellen Firma geändert.</summary>
        public async Task<int> UpdateBelegFelderAsync(
            IReadOnlyCollection<int> ids,
            IReadOnlyDictionary<string, object> felder)
        {
            // An empty or null input returns 0 before GetCtx, so this case needs no logged-in user
            // and opens no connection.
            if (ids == null || ids.Count == 0 || felder == null || felder.Count == 0)
                return 0;

            var ctx = GetCtx();
            // Running total of affected rows over all batches; this is the method's result.
            var gesamt = 0;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // IN (...)-Klausel-Schutz: Batches je 500 IDs,
            // Parameternamen eindeutig pro Batch.
            foreach (var chunk in ids.Distinct().Chunk(500))
            {
                // A new command per batch keeps the parameter lists separate, so parameter names
                // can restart at @w0 and @id0 in each batch.
                using var cmd = con.CreateCommand();
                var sets = new List<string>();
                // Counter for the value parameters; with two fields the SET list becomes "[col1] =
                // @w0, [col2] = @w1".
                var p = 0;
                foreach (var (spalte, wert) in felder)
                {
                    // Defensiv: nur echte Tabellenspalten (Whitelist gegen Feldnamen)
                    if (!BribeRio.SharedModels.Belege.BelegFelder.SpaltenNamen.TryGetValue(spalte, out var sqlSpalte))
                        throw new InvalidOperationException("Unbekanntes Feld: " + spalte);
                    // Only the parameter name is built from the counter; the value itself never
                    // enters the SQL text.
                    var param = $"@w{p++}";
                    sets.Add($"[{sqlSpalte}] = {param}");
                    // A null value is sent as DBNull so the column is set to SQL NULL instead of
                    // the parameter being left without a value.
                    cmd.Parameters.AddWithValue(param, wert ?? DBNull.Value);
                }
                // One parameter per id in the batch; a batch of 3 ids gives "IN (@id0, @id1,
                // @id2)".
                var idParams = new List<string>();
                for (var i = 0; i < chunk.Length; i++)
                {
                    var pn = $"@id{i}";
                    idParams.Add(pn);
                    cmd.Parameters.AddWithValue(pn, chunk[i]);
                }
                // Limiting to the current company means ids of other companies in the input are
                // skipped and not counted.
                cmd.Parameters.AddWithValue("@firma", ctx.firma_id);

                // Column names come only from the whitelist lookup and values only from
                // parameters, so no input text is pasted into the SQL. An unknown field throws
                // while building the first batch, before any row is changed.
                cmd.CommandText =
                    $"UPDATE [{TblBeleg}] SET {string.Join(", ", sets)} " +
                    $"WHERE firma_id = @firma AND id IN ({string.Join(", ", idParams)})";
                // Example: 1,200 distinct ids run as batches of 500, 500 and 200, and the method
                // returns the sum of the three affected-row counts.
                gesamt += await cmd.ExecuteNonQueryAsync();
            }
            return gesamt;
        }

        /// <summary>
        /// Deletes one invoice row of the current company; an id of another company matches
        /// nothing. Only eingangbuch is touched here; DeleteEntryBelegByEingangsbuchIdAsync is the
        /// method here that removes an invoice's entry lines.
        /// </summary>
        public async Task DeleteBelegAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[eingangbuch]
WHERE id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Loads all invoices of the company through GetEingangRechnungsAsync and filters them in
        /// memory, so the result keeps that query's newest-id-first order. An invoice with no
        /// EinkaufBestellungId never matches a given int.
        /// </summary>
        public async Task<List<BelegModel>> GetBelegeByEinkaufBestellungAsync(int einkaufBestellungId)
        {
            var all = await GetEingangRechnungsAsync();
            return all
                .Where(b => b.EinkaufBestellungId == einkaufBestellungId)
                .ToList();
        }


		/// <summary>Fälligkeit/Zahlungsbedingung je Eingangsbeleg für die Liquiditätsplanung
		/// (effektives Fälligkeitsdatum, Skonto, gegen Eingangsrechnungen verrechnete Anzahlungen).
		/// Ungezahlt, aktiv, ohne Storno.</summary>
		public async Task<IReadOnlyList<BribeRio.SharedModels.BelegZahlungsfrist>> GetBelegZahlungsfristenAsync(
		    System.Threading.CancellationToken ct = default)
		{
		    // Returns one row per invoice of the current company that is linked to a purchase
		    // order. The SQL filters only on company and a non-null EinkaufBestellungId; Bezahlt
		    // and IstStorniert come back as flags for the caller to evaluate.
		    var ctx = GetCtx();
		    var result = new List<BribeRio.SharedModels.BelegZahlungsfrist>();
		    using var con = _connectionFactory();
		    await con.OpenAsync(ct);
		    using var cmd = con.CreateCommand();
		    cmd.CommandText = @"
SELECT EinkaufBestellungId, FaelligAm, Rechnungsdatum, SkontoProzent, SkontoTage,
       OffenerBetrag, Bezahlt, IstStorniert
FROM dbo.[eingangbuch]
WHERE firma_id=@firma_id AND EinkaufBestellungId IS NOT NULL;";
		    // The as/is patterns below turn DBNull into null, DateTime.MinValue, 0 or false, so a
		    // NULL column never throws while mapping.
		    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
		    using var r = await cmd.ExecuteReaderAsync(ct);
		    while (await r.ReadAsync(ct))
		        result.Add(new BribeRio.SharedModels.BelegZahlungsfrist
		        {
		            EinkaufBestellungId = r["EinkaufBestellungId"] as int?,
		            FaelligAm = r["FaelligAm"] is DateTime fa ? fa : DateTime.MinValue,
		            Rechnungsdatum = r["Rechnungsdatum"] is DateTime rd ? rd : DateTime.MinValue,
		            SkontoProzent = r["SkontoProzent"] as decimal?,
		            SkontoTage = r["SkontoTage"] as int?,
		            OffenerBetrag = r["OffenerBetrag"] is decimal ro ? ro : 0m,
		            Bezahlt = r["Bezahlt"] is bool b1 && b1,
		            IstStorniert = r["IstStorniert"] is bool b2 && b2,
		        });
		    return result;
		}

        /// <summary>
        /// Returns every invoice of the current company, newest id first, wrapped in a new
        /// ObservableCollection so callers can bind to it directly.
        /// </summary>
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
                list.Add(SqlModelMapper.Map<BelegModel>(r));

            return new ObservableCollection<BelegModel>(list);
        }

        /// <summary>
        /// Returns the highest BelegNr of the current company, or 0 when there is none, so a caller
        /// can number the next invoice from this value.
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

            var obj = await cmd.ExecuteScalarAsync();
            // ExecuteScalarAsync gives null when no row exists and DBNull when the column is NULL;
            // both become 0.
            return obj == null || obj == DBNull.Value ? 0 : Convert.ToInt32(obj);
        }
        /// <summary>
        /// Looks up the invoice tied to a stored document. If several rows share the document id,
        /// the one with the highest id wins; with none it returns null.
        /// </summary>
        public async Task<BelegModel> GetBelegByDokumentIdAsync(int dokumentId)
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

		        // NEU: Beleg per Eingangsbuch-Id laden (mit firma_id-Tenant-Schutz)
		        public async Task<BelegModel> GetBelegByIdAsync(int id)
		        {
		            // Loads one invoice by primary key within the current company and returns null
		            // when it is missing or belongs to another company. UpsertBelegAsync uses it
		            // to decide between update and insert.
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

        /// <summary>
        /// Decides between update and insert in a fixed order: first a numeric hint id, then the
        /// model's own id, then the same BelegNr in the same company, and only if all three find
        /// nothing, an insert through AddBelegAsync.
        /// </summary>
        public async Task<BelegModel> UpsertBelegAsync(BelegModel model, string aiJson = null, string supabaseIdHint = null)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var ctx = GetCtx();
            model.FirmaId = ctx.firma_id;
            SqlModelMapper.TrySet(model, "UserId", ctx.UserId);

            // A blank aiJson leaves whatever AiJson the model already carries.
            if (!string.IsNullOrWhiteSpace(aiJson))
                SqlModelMapper.TrySet(model, "AiJson", aiJson);

            // Wenn ein Hint als int kommt (z.B. altes Supabase-PK), zuerst ID-basiert versuchen
            if (!string.IsNullOrWhiteSpace(supabaseIdHint) && int.TryParse(supabaseIdHint, out var hintId) && hintId > 0)
            {
                // The hint is written into the model before the lookup so UpdateBelegAsync finds
                // it. If no row has that id, the model keeps the hint as its id, and the next step
                // checks that same id again.
                SqlModelMapper.TrySet(model, "id", hintId);
                var exists = await GetBelegByIdAsync(hintId);
                if (exists != null) return await UpdateBelegAsync(model);
            }

            // Wenn Model selbst eine Id hat → Update wenn vorhanden, sonst Insert
            var modelIdV = SqlModelMapper.GetValue(model, "id");
            // Example: hint "42" with no row 42 makes modelId 42 here; the second lookup also
            // fails, so the decision falls to the BelegNr match.
            var modelId = Convert.ToInt32(modelIdV ?? 0);
            if (modelId > 0)
            {
                var exists = await GetBelegByIdAsync(modelId);
                if (exists != null) return await UpdateBelegAsync(model);
            }

            // Fachlicher Fallback: gleiche BelegNr UND firma_id? (z.B. eMail/Dokument-Import ohne Id)
            var brObj = SqlModelMapper.GetValue(model, "BelegNr");
            // A null BelegNr gives 0 and skips the business-key match.
            var belegNr = brObj == null ? 0 : Convert.ToInt32(brObj);
            if (belegNr > 0)
            {
                var byNr = await FindByFirmaAndBelegNrAsync(ctx.firma_id, belegNr);
                if (byNr != null)
                {
                    // The found row's id replaces whatever id the model had, so the update
                    // overwrites that existing row instead of inserting a duplicate number.
                    SqlModelMapper.TrySet(model, "id", byNr.Id);
                    return await UpdateBelegAsync(model);
                }
            }

            // Sonst Insert
            return await AddBelegAsync(model);
        }

        /// <summary>
        /// Takes the company id as a parameter and does not call GetCtx itself; UpsertBelegAsync
        /// passes the context's company. Non-positive numbers return null without a query. With
        /// duplicates, the newest row is returned.
        /// </summary>
        private async Task<BelegModel> FindByFirmaAndBelegNrAsync(int firma_id, int belegNr)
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

        // ============================================================
        // ✅ Kategorien CRUD
        // ============================================================

        public async Task<ObservableCollection<AusgabenKategorie>> GetKategorienAsync()
        {
            // Returns the company's expense categories in id order, so newer categories come last.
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
                list.Add(SqlModelMapper.Map<AusgabenKategorie>(r));

            return new ObservableCollection<AusgabenKategorie>(list);
        }

        /// <summary>
        /// Inserts a category for the current company and writes the new key back through the
        /// property name "ID", which is spelled differently from the "id" used by the invoice
        /// methods.
        /// </summary>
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
            var idObj = await cmd.ExecuteScalarAsync();
            // Convert.ToInt32 turns a null scalar into 0 here as well, so the item then carries id
            // 0.
            SqlModelMapper.TrySet(item, "ID", Convert.ToInt32(idObj));

            return item;
        }

        /// <summary>
        /// Updates a category within the current company; the "ID" lookup and the positive check
        /// mirror UpdateBelegAsync.
        /// </summary>
        public async Task<AusgabenKategorie> UpdateKategorieAsync(AusgabenKategorie item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var ctx = GetCtx();
            item.FirmaId = ctx.firma_id;

            var idVal = SqlModelMapper.GetValue(item, "ID");
            var id = Convert.ToInt32(idVal ?? 0);
            if (id <= 0) throw new InvalidOperationException("Kategorie hat keine gültige ID.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<AusgabenKategorie>(con, TblKat, whereId: "id", firmaIdColumn: "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, item, ctx, id);
            await cmd.ExecuteNonQueryAsync();

            return item;
        }

        /// <summary>
        /// Deletes only a category that belongs to the current company; any other id matches
        /// nothing.
        /// </summary>
        public async Task DeleteKategorieAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[AusgabenKategorien]
WHERE id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ============================================================
        // ✅ EurKonto CRUD
        // ============================================================

        public async Task<ObservableCollection<EurKonto>> GetEurKontenAsync()
        {
            // Returns the company's EÜR accounts sorted by account number. The explicit column
            // list limits what SqlModelMapper.Map receives to these seven columns.
            var ctx = GetCtx();
            var list = new List<EurKonto>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, Nummer, Bezeichnung, firma_id, UserId, ErstelltAm, GeandertAm
FROM dbo.[EurKonto]
WHERE firma_id = @firma_id
ORDER BY Nummer;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EurKonto>(r));

            return new ObservableCollection<EurKonto>(list);
        }

        /// <summary>
        /// Inserts an account for the current company, stamping FirmaId first and writing the new
        /// id back into the instance it returns.
        /// </summary>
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
            var idObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(konto, "id", Convert.ToInt32(idObj));

            return konto;
        }

        public async Task<EurKonto> UpdateEurKontoAsync(EurKonto konto)
        {
            if (konto == null) throw new ArgumentNullException(nameof(konto));
            var ctx = GetCtx();
            konto.FirmaId = ctx.firma_id;

            // A missing id becomes 0 and throws before any connection is opened.
            var idVal = SqlModelMapper.GetValue(konto, "id");
            var id = Convert.ToInt32(idVal ?? 0);
            if (id <= 0) throw new InvalidOperationException("EurKonto hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Matching on both id and firma_id keeps an update from reaching another company's
            // account.
            var plan = await _builder.BuildUpdateAsync<EurKonto>(con, TblKonto, whereId: "id", firmaIdColumn: "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, konto, ctx, id);
            await cmd.ExecuteNonQueryAsync();

            return konto;
        }

        /// <summary>
        /// Deletes an account only within the current company.
        /// </summary>
        public async Task DeleteEurKontoAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[EurKonto]
WHERE id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ============================================================
// ✅ BelegEntryLine CRUD
// ============================================================

        public async Task<BelegEntryLine> AddBelegEntryLineAsync(BelegEntryLine line)
        {
            // Inserts one entry line and writes its new id back. Here GetCtx runs after the
            // connection is opened, so a missing user throws with the connection already open; the
            // using declaration still disposes it. Unlike the bulk method, no firma_id or UserId
            // is set on the line here.
            if (line == null) throw new ArgumentNullException(nameof(line));

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();

            // The plan is requested for the lines table, and its scalar result becomes the line's
            // id just below.
            var plan = await _builder.BuildInsertAsync<BelegEntryLine>(con, TblLines);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, line, ctx);

            var idObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(line, "id", Convert.ToInt32(idObj));

            return line;
        }

        /// <summary>
        /// Updates one entry line by id; a line without a positive id throws before any connection
        /// is opened.
        /// </summary>
        public async Task<BelegEntryLine> UpdateBelegEntryLineAsync(BelegEntryLine line)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));

            var idVal = SqlModelMapper.GetValue(line, "id");
            var id = Convert.ToInt32(idVal ?? 0);
            if (id <= 0) throw new InvalidOperationException("Line hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var ctx = GetCtx();

            // The plan matches on id and on the line table's own firma_id column.
            var plan = await _builder.BuildUpdateAsync<BelegEntryLine>(
                con,
                TblLines,
                whereId: "id",
                firmaIdColumn: "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, line, ctx, id);

            await cmd.ExecuteNonQueryAsync();
            return line;
        }

        /// <summary>
        /// The lines table is checked against the company through its parent invoice, so a line is
        /// deleted only if its eingangbuch row belongs to the current company.
        /// </summary>
        public async Task DeleteBelegEntryLineAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[eingangbuch_EntryLines]
WHERE id=@id
  AND eingangbuch_id IN (SELECT id FROM dbo.[eingangbuch] WHERE firma_id=@firma_id);";

            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the lines of one invoice in Position order. The join on the parent invoice
        /// returns nothing when that invoice belongs to another company.
        /// </summary>
        public async Task<ObservableCollection<BelegEntryLine>> GetLinesRechnungsIDByIdAsync(int eingangbuchId)
        {
            var ctx = GetCtx();
            var list = new List<BelegEntryLine>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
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
                list.Add(SqlModelMapper.Map<BelegEntryLine>(r));

            return new ObservableCollection<BelegEntryLine>(list);
        }

        /// <summary>
        /// Deletes all lines of one invoice, only when the invoice belongs to the current company;
        /// an unknown or foreign id deletes nothing.
        /// </summary>
        public async Task DeleteEntryBelegByEingangsbuchIdAsync(int eingangbuchId)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[eingangbuch_EntryLines]
WHERE eingangbuch_id=@eid
  AND eingangbuch_id IN (SELECT id FROM dbo.[eingangbuch] WHERE firma_id=@firma_id);";

            cmd.Parameters.AddWithValue("@eid", eingangbuchId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns every entry line of the company's invoices, newest line id first, with company
        /// membership taken from the parent invoice.
        /// </summary>
        public async Task<ObservableCollection<BelegEntryLine>> GetEntryLinesAsync()
        {
            var ctx = GetCtx();
            var list = new List<BelegEntryLine>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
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

        /// <summary>
        /// ✅ Lädt die angefragten Belege: IDs in Chunks.
        /// Performanter als pro BelegId ein eigenes DB-Roundtrip.
        /// </summary>

        public async Task<Dictionary<long, BribeRio.SharedModels.BelegLight>> GetBelegLightByIdsAsync(IEnumerable<long> belegIds)
        {
            // Drops non-positive and duplicate ids before querying. Example: {5, 0, 5, -1, 9}
            // becomes [5, 9]; an input of null or nothing but invalid ids returns an empty
            // dictionary without calling GetCtx.
            var ids = (belegIds ?? Enumerable.Empty<long>()).Where(x => x > 0).Distinct().ToArray() ?? Array.Empty<long>();
            if (ids.Length == 0)
                return new Dictionary<long, BribeRio.SharedModels.BelegLight>();

            var ctx = GetCtx();
            var dict = new Dictionary<long, BribeRio.SharedModels.BelegLight>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 2,000 id parameters plus @firma_id stay below SQL Server's limit of 2,100 parameters
            // per command.
            const int chunkSize = 2000;

            for (int offset = 0; offset < ids.Length; offset += chunkSize)
            {
                // Example: 4,500 ids run as batches of 2,000, 2,000 and 500.
                var chunk = ids.Skip(offset).Take(chunkSize).ToArray();

                using var cmd = con.CreateCommand();

                var paramNames = new List<string>(chunk.Length);
                for (int i = 0; i < chunk.Length; i++)
                {
                    var p = "@p" + i;
                    paramNames.Add(p);
                    // The id column is INT, so each long id is converted to int before it is sent.
                    cmd.Parameters.AddWithValue(p, (int)chunk[i]); // id ist INT
                }

                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

                cmd.CommandText = $@"
SELECT *
FROM dbo.[{TblBeleg}]
WHERE firma_id=@firma_id AND id IN ({string.Join(",", paramNames)});";

                // The reader is disposed at the end of each iteration, which the next batch needs
                // because it reuses the same connection.
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var full = SqlModelMapper.Map<BribeRio.SharedModels.BelegModel>(r);
                    var light = BribeRio.SharedModels.BelegLight.AusBeleg(full);
                    // Ids of other companies or missing rows simply leave no entry. Rows for which
                    // BelegLight.AusBeleg returns null are left out too, so callers must handle
                    // missing keys.
                    if (light != null) dict[full.Id] = light;
                }
            }

            return dict;
        }

        /// <summary>
        /// Etwas performanter: direkt über FileName je Firma (und optional UserId).
        /// </summary>

        public async Task<BelegModel> GetByFileNameAsync(
    string fileName,
    int? firma_id = null,
    Guid? userId = null,
    CancellationToken ct = default)
        {
            // Finds the newest invoice stored under a file name. A blank name returns null before
            // GetCtx, so that case needs no logged-in user.
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            // ✅ safety: nur Dateiname
            fileName = Path.GetFileName(fileName).Trim();

            // GetCtx runs for the user check even when the caller passes its own company id.
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();

            // An explicit firma_id overrides the context company; otherwise the current company is
            // used.
            int fid = firma_id ?? ctx.firma_id;

            // ✅ userId optional
            var uidSql = "";
            // The user filter is added only for a real Guid. The same condition guards the @uid
            // parameter below, and the two must stay in step or the SQL refers to a parameter that
            // was never added.
            if (userId.HasValue && userId.Value != Guid.Empty)
                uidSql = " AND UserId=@uid";

            // When several rows share the file name, the highest id wins.
            cmd.CommandText = $@"
SELECT TOP 1 *
FROM dbo.[{TblBeleg}]
WHERE firma_id=@firma_id
  AND file_name=@fn
  {uidSql}
ORDER BY id DESC;";

            cmd.Parameters.AddWithValue("@firma_id", fid);
            cmd.Parameters.AddWithValue("@fn", fileName);

            if (userId.HasValue && userId.Value != Guid.Empty)
                cmd.Parameters.AddWithValue("@uid", userId.Value);

            using var r = await cmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
                return BribeRio.Database.SqlRepository.SqlModelMapper.Map<BelegModel>(r);

            return null;
        }
        /// <summary>
        /// Liefert den neuesten Eingangsbuch-Beleg desselben Belegtyps, der auf die übergebenen
        /// fachlichen Schlüssel passt (ZahlungsempfaengerName/-Ort/-Strasse, Land, ExterneRechnungsNr).
        /// Leere Schlüssel werden ignoriert.
        /// </summary>
        public async Task<BelegModel> FindExistingByKeysAsync(
            int firma_id,
            string name,
            string ort,
            string strasse,
            string land,
            string belegNr,
            Belegtyp belegTyp,
            CancellationToken ct = default)
        {
            // Контекст здесь все еще нужен, чтобы следовать признаку "есть доступ"
            GetCtx();

            // Normalizes every key the same way, so "  Muster   GmbH " is compared as "Muster
            // GmbH". Blank keys become empty strings and are left out of the query.
            var nName = Norm(name);
            var nOrt = Norm(ort);
            var nStrasse = Norm(strasse);
            var nLand = Norm(land);
            var nBelegNr = Norm(belegNr);

            // Ничего для поиска — смысла нет
            if (string.IsNullOrWhiteSpace(nBelegNr) &&
                string.IsNullOrWhiteSpace(nName) &&
                string.IsNullOrWhiteSpace(nOrt) &&
                string.IsNullOrWhiteSpace(nStrasse) &&
                string.IsNullOrWhiteSpace(nLand))
                return null;

            // Reached only when at least one key is filled; otherwise the method returned null
            // without opening a connection.
            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            using var cmd = con.CreateCommand();

            // Company and document type always apply, so a match never crosses companies or
            // document types.
            var where = new List<string>
    {
        "firma_id=@firma_id",
        "Belegtyp=@belegtyp",
    };

            // The company comes from the parameter, not from the context.
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@belegtyp", (int)belegTyp);

            // === Мягкое сравнение только старыми колонками (без ORIG_*/NEW колонок) ===
            if (!string.IsNullOrWhiteSpace(nBelegNr))
            {
                where.Add("(ExterneRechnungsNr=@bnr OR externeRechnungsNr=@bnr)");
                // Each filled key adds one more AND condition, so more keys narrow the match.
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
                // The country key may match either LandKey or lieferlandKey.
                cmd.Parameters.AddWithValue("@land", nLand);
            }

            // Example: only name and city filled gives "firma_id=@firma_id AND Belegtyp=@belegtyp
            // AND (name clause) AND (city clause)", and the highest matching id is returned.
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




        /// <summary>
        /// Liefert Belege zu einem Zahlungsempfänger (ab einem Stichtag).
        /// Verwendet das Feld ZahlungsempfaengerName.
        /// </summary>
        public async Task<List<BelegModel>> GetBelegeByPartnerAsync(
            string partnerName,
            DateTime seit,
            int limit = 60,
            CancellationToken ct = default)
        {
            // Returns up to limit invoices of one payee from the cut-off date on, newest invoice
            // date first. A blank name returns an empty list before GetCtx is called.
            var list = new List<BelegModel>();
            if (string.IsNullOrWhiteSpace(partnerName)) return list;

            var ctx = GetCtx();
            // Collapses runs of whitespace the same way Norm does, so "Muster  GmbH" finds rows
            // stored as "Muster GmbH".
            var nName = System.Text.RegularExpressions.Regex
                .Replace(partnerName.Trim(), @"\s+", " ");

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

            // TOP takes the limit as a parameter, so the number is not pasted into the SQL text.
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@name", nName);
            // The comparison is >=, so invoices dated exactly at seit are included.
            cmd.Parameters.AddWithValue("@seit", seit);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(SqlModelMapper.Map<BelegModel>(r));

            return list;
        }






        /// <summary>
        /// Stellt sicher, dass ein BelegModel in SQL existiert und id>0 hat.
        /// </summary>
        public async Task<int> EnsureRemoteBelegIdAsync(BelegModel m, CancellationToken ct = default)
        {
            // Makes sure the invoice has a database id. A positive id is returned as is, without a
            // query; otherwise the invoice is inserted once.
            if (m == null) throw new ArgumentNullException(nameof(m));
            if (m.Id > 0) return m.Id;

            // AddBelegAsync sets the id on the same instance it returns, so inserted and m are the
            // same object here.
            var inserted = await AddBelegAsync(m);
            // The id is read by property name through the mapper, with the model's Id property as
            // the fallback when that lookup gives null.
            var id = Convert.ToInt32(SqlModelMapper.GetValue(inserted, "id") ?? inserted.Id);

            if (id <= 0)
                throw new InvalidOperationException("Insert Beleg fehlgeschlagen (keine Id).");

            // The id is set again on the caller's object, so later calls with it take the early
            // return above.
            m.Id = id;
            return id;
        }

        /// <summary>
        /// Bulk-Insert EntryLines: je Line Insert + id. Keine Prozent-Logik/Mail/Sync.
        /// </summary>
        public async Task<IReadOnlyList<BelegEntryLine>> AddBelegEntryLinesBulkAsync(
            IEnumerable<BelegEntryLine> lines,
            CancellationToken ct = default)
        {
            // Inserts the lines one by one on a single connection and returns the same list with
            // ids filled in. Null or empty input returns an empty array without opening a
            // connection.
            var list = lines?.ToList() ?? new List<BelegEntryLine>();
            if (list.Count == 0) return Array.Empty<BelegEntryLine>();

            using var con = _connectionFactory();
            await con.OpenAsync(ct);

            // The context is read once and used for every line in the loop.
            var ctx = GetCtx();
            foreach (var ln in list)
            {
                // Cancellation is checked before each line, so lines inserted before a cancel stay
                // in the table.
                ct.ThrowIfCancellationRequested();

                // ✅ Required columns sichern
                SqlModelMapper.TrySet(ln, "firma_id", ctx.firma_id);
                // Company and user are written onto each line before the insert, so the lines get
                // the context values instead of whatever they carried.
                SqlModelMapper.TrySet(ln, "UserId", ctx.UserId);

                // A plan is requested again for every line, using the same open connection.
                var plan = await _builder.BuildInsertAsync<BelegEntryLine>(con, TblLines);

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;

                plan.FillParams(cmd, ln, ctx);

                var idObj = await cmd.ExecuteScalarAsync(ct);
                // The id is written only when the insert returned a value, so a line keeps its old
                // id if nothing came back.
                if (idObj != null && idObj != DBNull.Value)
                    SqlModelMapper.TrySet(ln, "id", Convert.ToInt32(idObj));
            }

            return list;
        }
        /// <summary>
        /// Returns the company's invoices whose RowVer is greater than the given watermark, in
        /// ascending RowVer order, so the last row has the highest RowVer. The company comes from
        /// the parameter and GetCtx is not called, so no user id is needed.
        /// </summary>
        public async Task<IReadOnlyList<BelegModel>> GetChangedSinceRowVerAsync(byte[] lastRowVer, int firmaId, CancellationToken ct = default)
        {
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

            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            // The parameter is typed as Timestamp to compare against the rowversion column; a null
            // watermark becomes DBNull, and "@rv IS NULL" then returns all rows of the company.
            var p = new SqlParameter("@rv", System.Data.SqlDbType.Timestamp) { Value = (object)lastRowVer ?? (object)DBNull.Value };
            cmd.Parameters.Add(p);

            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(SqlModelMapper.Map<BelegModel>(r));

            return list;
        }

        /// <summary>
        /// Returns every invoice id of the given company without calling GetCtx. The id is read
        /// with GetInt32, so a non-INT id column would throw here.
        /// </summary>
        public async Task<IReadOnlyList<int>> GetIdsAsync(int firmaId, CancellationToken ct = default)
        {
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

        // ============================================================
        // ✅ Zahlungseingaenge CRUD
        // ============================================================

        public async Task<ZahlungseingangModel> AddZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            // Inserts a payment and then hands it to the optional mirror writer.
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

            var ctx = GetCtx();
            zahlung.FirmaId = ctx.firma_id;
            // Company and user are always taken from the context, overwriting any values on the
            // model.
            zahlung.UserId = ctx.UserId;
            // An unset creation time becomes local now; the approval history below uses UTC
            // instead.
            if (zahlung.ErstelltAm <= DateTime.MinValue) zahlung.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<ZahlungseingangModel>(con, TblZahlungen);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, zahlung, ctx);

            var idObj = await cmd.ExecuteScalarAsync();
            // The id is written before the mirror call, so the mirror receives the payment with
            // its database id.
            SqlModelMapper.TrySet(zahlung, "id", Convert.ToInt32(idObj));

            // ★ Ausgangszahlung (mit dokument_id) → zusätzlich in die neue, dokument-lose
            //   Zahlungstabelle spiegeln. Best-effort: scheitert das, bleibt die Zahlung
            //   trotzdem in eingangbuch_Zahlungseingaenge (Lesepfad) – kein Datenverlust.
            if (_spiegel != null)
                await _spiegel.SpiegleAnlageAsync(zahlung);

            return zahlung;
        }

        /// <summary>
        /// Updates a payment by id within the current company and then passes the change to the
        /// mirror writer. The UserId on the model is left as it is.
        /// </summary>
        public async Task<ZahlungseingangModel> UpdateZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

            var ctx = GetCtx();
            zahlung.FirmaId = ctx.firma_id;

            var idVal = SqlModelMapper.GetValue(zahlung, "id");
            var id = Convert.ToInt32(idVal ?? 0);
            // A payment without a positive id throws before any connection or mirror call.
            if (id <= 0) throw new InvalidOperationException("Zahlungseingang hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<ZahlungseingangModel>(con, TblZahlungen, whereId: "id", firmaIdColumn: "firma_id");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, zahlung, ctx, id);
            await cmd.ExecuteNonQueryAsync();

            // ★ Änderung an einer Ausgangszahlung auf die neue Tabelle spiegeln.
            if (_spiegel != null)
                await _spiegel.SpiegleAenderungAsync(zahlung);

            return zahlung;
        }

        /// <summary>
        /// Deletes one payment and then reports its id to the mirror writer. The company check
        /// depends on the link: a payment with a non-zero eingangbuch_id is checked against
        /// eingangbuch, and a payment without one is checked against Dokumente through dokument_id.
        /// </summary>
        public async Task DeleteZahlungseingangAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[eingangbuch_Zahlungseingaenge]
WHERE id=@id
  AND (
        (eingangbuch_id IS NOT NULL AND eingangbuch_id <> 0
         AND eingangbuch_id IN (SELECT id FROM dbo.[eingangbuch] WHERE firma_id=@firma_id))
     OR ((eingangbuch_id IS NULL OR eingangbuch_id = 0)
         AND dokument_id IN (SELECT id FROM dbo.[Dokumente] WHERE firma_id=@firma_id))
      );";
            // Example: a payment with eingangbuch_id 0 and dokument_id 7 is deleted only if
            // document 7 belongs to the current company.
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();

            // ★ Löschung einer Ausgangszahlung (Undo Manueller Zahlungseingang)
            //   auf die neue Tabelle spiegeln.
            if (_spiegel != null)
                await _spiegel.SpiegleLoeschungAsync(id);
        }

        /// <summary>
        /// Returns the payments of one invoice, oldest payment date first. The inner join drops
        /// payments of invoices outside the current company. ErfasstVon is first and last name, or
        /// the user name when both are empty.
        /// </summary>
        public async Task<ObservableCollection<ZahlungseingangModel>> GetZahlungseingaengeByBelegIdAsync(int eingangbuchId)
        {
            var ctx = GetCtx();
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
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

            // Example for ErfasstVon: with Vorname and Nachname both NULL, CONCAT gives a single
            // space, the trim makes it empty, NULLIF turns it into NULL, and COALESCE then takes
            // Benutzername.
            cmd.Parameters.AddWithValue("@id", eingangbuchId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));

            return new ObservableCollection<ZahlungseingangModel>(list);
        }

        // ============================================================
        // ★ Freigabe-Verlauf (Audit-Log)
        // ============================================================

        public async Task<FreigabeVerlaufModel> AddFreigabeVerlaufAsync(FreigabeVerlaufModel eintrag)
        {
            // Appends one approval history entry for the current company and writes its generated
            // id back.
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));

            var ctx = GetCtx();
            eintrag.FirmaId = ctx.firma_id;
            // An unset entry time becomes the current UTC time.
            if (eintrag.ErstelltAm <= DateTime.MinValue) eintrag.ErstelltAm = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<FreigabeVerlaufModel>(con, TblFreigabeVerlauf);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            plan.FillParams(cmd, eintrag, ctx);

            var idObj = await cmd.ExecuteScalarAsync();
            // This table's id is read as a 64-bit value, unlike the INT ids of the other tables
            // here.
            SqlModelMapper.TrySet(eintrag, "id", Convert.ToInt64(idObj));

            return eintrag;
        }

        /// <summary>
        /// Returns the approval history of one invoice in time order; the second sort key keeps
        /// entries with the same timestamp in insertion order.
        /// </summary>
        public async Task<ObservableCollection<FreigabeVerlaufModel>> GetFreigabeVerlaufByBelegIdAsync(int eingangbuchId)
        {
            var list = new List<FreigabeVerlaufModel>();
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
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

        /// <summary>
        /// Returns the latest payments of the company by payment date. The company id is read
        /// straight from the provider without GetCtx, so this method runs even when no user id is
        /// set.
        /// </summary>
        public async Task<List<ZahlungseingangModel>> GetLetzteZahlungseingaengeAsync(int limit = 15)
        {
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
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));

            return list;
        }

        // ============================================================
        // ★ Zahlungseingänge-Übersicht (Aggregat-Report)
        // ------------------------------------------------------------
        // Jede Zahlung bezieht sich auf eine Ausgangsrechnung (Dokumente)
        // und/oder einen Eingangsbeleg (eingangbuch). Die Übersicht joint
        // beide, nimmt die gemeinsamen Felder und filtert alles in SQL.
        // Datumsfilter gilt auf Zahlungsdatum, zusätzlich Bankverbindung,
        // User (wer erfasst) und Freitext. Volltext: Bemerkung/Zahlungsart/BelegNr/Partner.
        // ============================================================

        public async Task<List<ZahlungseingangUebersichtItem>> GetZahlungseingaengeUebersichtAsync(
            DateTime? von = null,
            DateTime? bis = null,
            int? bankverbindungId = null,
            Guid? userId = null,
            string suchtext = null,
            int top = 500,
            string quelle = null,
            int skip = 0)
        {
            // Builds one page of the payment overview. The company is read straight from the
            // provider without GetCtx. The SQL is assembled from optional filters, and each filter
            // appended below has a matching parameter added after it.
            var firmaId = _firmaIdProvider();
            var list = new List<ZahlungseingangUebersichtItem>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Each row also carries the total of all payments and corrections on its invoice or
            // document, so a page can show paid and open status without loading the other
            // payments. Example: payments of 100 and 50 plus a correction booked as -20 give
            // BezahltGesamt 150 and KorrekturGesamt 20.
            var sql = new System.Text.StringBuilder();
            sql.Append(@"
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

            // Each optional filter adds its own clause; the parameters added after the command is
            // created must match this list clause for clause.
            if (von.HasValue) sql.Append(" AND z.zahlungsdatum >= @von");
            if (bis.HasValue) sql.Append(" AND z.zahlungsdatum <= @bis");
            if (bankverbindungId.HasValue) sql.Append(" AND z.firma_bankverbindung_id = @bankId");
            if (userId.HasValue) sql.Append(" AND z.userId = @uid");
            // One search term is matched against memo, payment type, invoice number and payee, and
            // against the document's number, customer names and company name. The document number
            // is cast to text so LIKE can compare it.
            if (!string.IsNullOrWhiteSpace(suchtext))
            {
                sql.Append(@" AND (
    z.bemerkung LIKE @q
 OR z.zahlungsart LIKE @q
 OR b.belegNr    LIKE @q
 OR b.zahlungsempfaengerName LIKE @q
 OR CAST(d.Nr AS NVARCHAR(50)) LIKE @q
 OR d.KundeVorname  LIKE @q
 OR d.KundeNachname LIKE @q
 OR d.FirmenNameZusatz LIKE @q
)");
            }
            // Optionaler Quellen-Filter (EmailPostfach-Badge): nur Ausgangsrechnungen
            // (Dokument) bzw. nur Eingangsbelege (ohne Dokument). Andere/unbekannte → alle.
            if (string.Equals(quelle, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
                sql.Append(" AND z.dokument_id IS NOT NULL");
            else if (string.Equals(quelle, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
                sql.Append(" AND z.dokument_id IS NULL");

            // ★ Paging (ServerModeView): Skip/Take je Seite.
            sql.Append(" ORDER BY z.zahlungsdatum DESC, z.id DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;");

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql.ToString();
            // A top of zero or less falls back to a page size of 500, and a negative skip is
            // treated as 0.
            cmd.Parameters.AddWithValue("@take", top <= 0 ? 500 : top);
            cmd.Parameters.AddWithValue("@skip", skip < 0 ? 0 : skip);
            cmd.Parameters.AddWithValue("@fid", firmaId);
            // von is cut to midnight, so the whole start day counts.
            if (von.HasValue) cmd.Parameters.AddWithValue("@von", von.Value.Date);
            // bis becomes the last tick of that day, so payments at any time on the end day are
            // included.
            if (bis.HasValue) cmd.Parameters.AddWithValue("@bis", bis.Value.Date.AddDays(1).AddTicks(-1));
            if (bankverbindungId.HasValue) cmd.Parameters.AddWithValue("@bankId", bankverbindungId.Value);
            if (userId.HasValue) cmd.Parameters.AddWithValue("@uid", userId.Value);
            if (!string.IsNullOrWhiteSpace(suchtext))
                cmd.Parameters.AddWithValue("@q", "%" + suchtext.Trim() + "%");

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Quelle auflösen: hat z.dokument_id einen Wert, ist es eine
                // Zahlung auf eine Ausgangsrechnung (Dokument).
                string quelleText = GetString(r["Quelle"]) ?? "";
                // The document id decides the branch below; the Quelle column is derived from the
                // same column, so the two always agree.
                int? dokId = GetInt(r["DokumentId"]);

                string belegNr, partner;
                decimal? belegBrutto;
                // Outgoing-invoice payments take number, gross amount and partner from the
                // document; the else branch takes them from the inbound invoice.
                if (dokId.HasValue)
                {
                    belegNr = GetString(r["D_Nr"]);
                    belegBrutto = GetDecimal(r["D_Brutto"]);
                    var firmaName = GetString(r["D_Firma"]);
                    var vorname = GetString(r["D_Vorname"]);
                    var nachname = GetString(r["D_Nachname"]);
                    // The company name wins. Without one, first and last name are joined, skipping
                    // blank parts, so "Anna" with an empty last name gives "Anna".
                    partner = !string.IsNullOrWhiteSpace(firmaName)
                        ? firmaName
                        : string.Join(" ", new[] { vorname, nachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    // If the result is still blank, partner becomes null instead of an empty
                    // string.
                    if (string.IsNullOrWhiteSpace(partner)) partner = null;
                }
                else
                {
                    belegNr = GetString(r["B_BelegNr"]);
                    belegBrutto = GetDecimal(r["B_Brutto"]);
                    partner = GetString(r["B_Partner"]);
                }

                string erfasstVon = null;
                var vornameU = GetString(r["U_Vorname"]);
                var nachnameU = GetString(r["U_Nachname"]);
                var benutzernameU = GetString(r["U_Benutzername"]);
                // The capturing user is shown by full name when either part exists, otherwise by
                // user name; with neither it stays null.
                if (!string.IsNullOrWhiteSpace(vornameU) || !string.IsNullOrWhiteSpace(nachnameU))
                    erfasstVon = string.Join(" ", new[] { vornameU, nachnameU }.Where(s => !string.IsNullOrWhiteSpace(s)));
                else if (!string.IsNullOrWhiteSpace(benutzernameU))
                    erfasstVon = benutzernameU;

                Guid? userGuid = null;
                var userObj = r["ErfasstVonUserId"];
                // The user id goes through Convert.ToString and Guid.TryParse, so both
                // uniqueidentifier and text columns are read; an unparsable value leaves the id
                // null.
                if (userObj != DBNull.Value && Guid.TryParse(Convert.ToString(userObj), out var g))
                    userGuid = g;

                // Missing dates become DateTime.MinValue and missing amounts 0, so numeric and
                // date fields of the item are never null; document id, invoice id, account ids and
                // text fields may still be null.
                list.Add(new BribeRio.SharedModels.ZahlungseingangUebersichtItem
                {
                    Id = Convert.ToInt32(r["Id"]),
                    Quelle = quelleText,
                    DokumentId = dokId,
                    EingangbuchId = GetInt(r["EingangbuchId"]),
                    Zahlungsdatum = GetDate(r["Zahlungsdatum"]) ?? DateTime.MinValue,
                    Betrag = GetDecimal(r["Betrag"]) ?? 0m,
                    Zahlungsart = GetString(r["Zahlungsart"]),
                    Bemerkung = GetString(r["Bemerkung"]),
                    BelegNr = belegNr,
                    Partner = partner,
                    RechnungBrutto = belegBrutto,
                    FirmaBankverbindungId = GetInt(r["FirmaBankverbindungId"]),
                    PaypalKontoId = GetInt(r["PaypalKontoId"]),
                    ErfasstVonUserId = userGuid,
                    ErfasstVon = erfasstVon,
                    ErstelltAm = GetDate(r["ErstelltAm"]) ?? DateTime.MinValue,
                    ExternalReferenceKey = GetString(r["ExternalReferenceKey"]),
                    //★ Offen/Status zusätzlich ohne weitere Abfragen lieferbar.
                    BezahltGesamt = GetDecimal(r["BezahltGesamt"]) ?? 0m,
                    KorrekturGesamt = GetDecimal(r["KorrekturGesamt"]) ?? 0m,
                });
            }

            return list;
        }

        // ★ KPI-Summenzeile (paging-unabhängig): gleiche Filter wie die Liste, aber
        // ein einzelner Aggregat-Query über ALLE passenden Zeilen.
        public async Task<ZahlungseingangUebersichtKpi> GetZahlungseingaengeUebersichtKpiAsync(
            DateTime? von = null, DateTime? bis = null, int? bankverbindungId = null,
            Guid? userId = null, string suchtext = null, string quelle = null)
        {
            // Computes the KPI row for the same filters as the overview list, but across all
            // matching rows instead of one page, using two queries on one connection. Like the
            // list, it reads the company from the provider without GetCtx.
            var firmaId = _firmaIdProvider();
            var kpi = new ZahlungseingangUebersichtKpi();

            // These clauses repeat the list method's filters; a change to one method's filters has
            // to be copied to the other for the KPIs to match the list.
            var where = new System.Text.StringBuilder(" WHERE z.firma_id = @fid");
            if (von.HasValue) where.Append(" AND z.zahlungsdatum >= @von");
            if (bis.HasValue) where.Append(" AND z.zahlungsdatum <= @bis");
            if (bankverbindungId.HasValue) where.Append(" AND z.firma_bankverbindung_id = @bankId");
            if (userId.HasValue) where.Append(" AND z.userId = @uid");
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
            // Optionaler Quellen-Filter (PostfachBadge) — gleiche Semantik wie die Liste.
            if (string.Equals(quelle, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
                where.Append(" AND z.dokument_id IS NOT NULL");
            else if (string.Equals(quelle, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
                where.Append(" AND z.dokument_id IS NULL");
            var whereSql = where.ToString();
            // The joins on eingangbuch and Dokumente are needed because the search clause refers
            // to b and d; the user table is not joined because no filter or column here uses it.
            var joins = @"
FROM dbo.[eingangbuch_Zahlungseingaenge] z
LEFT JOIN dbo.[eingangbuch] b ON b.id = z.eingangbuch_id AND b.firma_id = z.firma_id
LEFT JOIN dbo.[Dokumente] d ON d.id = z.dokument_id AND d.firma_id = z.firma_id";

            // Adds the parameters that the shared WHERE clause refers to. Both queries call it
            // because each runs on its own command.
            static void Params(SqlCommand c, ZahlungseingangUebersichtKpi k, int fid,
                DateTime? von, DateTime? bis, int? bank, Guid? uid, string q)
            {
                c.Parameters.AddWithValue("@fid", fid);
                if (von.HasValue) c.Parameters.AddWithValue("@von", von.Value.Date);
                if (bis.HasValue) c.Parameters.AddWithValue("@bis", bis.Value.Date.AddDays(1).AddTicks(-1));
                if (bank.HasValue) c.Parameters.AddWithValue("@bankId", bank.Value);
                if (uid.HasValue) c.Parameters.AddWithValue("@uid", uid.Value);
                if (!string.IsNullOrWhiteSpace(q))
                    c.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
            }

            // Today and the first of the current month are taken from the local clock and bound as
            // parameters for the month and day sums.
            var heute = DateTime.Today;
            var monatStart = new DateTime(heute.Year, heute.Month, 1);

            using var con = _connectionFactory();
            await con.OpenAsync();

			// 1) Zahlungen (Anzahl/Summen je Quelle/Zeitraum)
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT
    COUNT(*)                                                                          AS AnzahlGesamt,
    ISNULL(SUM(z.betrag), 0)                                                          AS SummeGesamt,
    SUM(CASE WHEN z.dokument_id IS NOT NULL THEN 1 ELSE 0 END)                        AS AnzahlAusgang,
    SUM(CASE WHEN z.dokument_id IS NULL THEN 1 ELSE 0 END)                            AS AnzahlEingang,
    ISNULL(SUM(CASE WHEN z.dokument_id IS NOT NULL THEN z.betrag ELSE 0 END), 0)      AS SummeAusgang,
    ISNULL(SUM(CASE WHEN z.dokument_id IS NULL THEN z.betrag ELSE 0 END), 0)          AS SummeEingang,
    ISNULL(SUM(CASE WHEN z.zahlungsdatum >= @monatStart THEN z.betrag ELSE 0 END), 0) AS SummeMonat,
    ISNULL(SUM(CASE WHEN z.zahlungsdatum >= @heuteStart AND z.zahlungsdatum < @heuteEnd
                    THEN z.betrag ELSE 0 END), 0)                                     AS SummeHeute,
    MAX(z.zahlungsdatum)                                                              AS LetzteZahlung" + joins + whereSql + ";";
                // The month and day sums apply on top of the user filters, so with von and bis set
                // they count only payments inside both ranges.
                Params(cmd, kpi, firmaId, von, bis, bankverbindungId, userId, suchtext);
                cmd.Parameters.AddWithValue("@monatStart", monatStart);
                cmd.Parameters.AddWithValue("@heuteStart", heute);
                // The day sum covers today from midnight up to, but not including, midnight
                // tomorrow.
                cmd.Parameters.AddWithValue("@heuteEnd", heute.AddDays(1));

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // With no matching rows, COUNT gives 0 and the plain SUMs give NULL, which
                    // become 0 here; LetzteZahlung stays null.
                    kpi.AnzahlGesamt    = r["AnzahlGesamt"]    == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlGesamt"]);
                    kpi.SummeGesamt     = r["SummeGesamt"]     == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeGesamt"]);
                    kpi.AnzahlAusgang   = r["AnzahlAusgang"]   == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlAusgang"]);
                    kpi.AnzahlEingang   = r["AnzahlEingang"]   == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlEingang"]);
                    kpi.SummeAusgang    = r["SummeAusgang"]    == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeAusgang"]);
                    kpi.SummeEingang    = r["SummeEingang"]    == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeEingang"]);
                    kpi.SummeMonat      = r["SummeMonat"]      == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeMonat"]);
                    kpi.SummeHeute      = r["SummeHeute"]      == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeHeute"]);
                    kpi.LetzteZahlung   = r["LetzteZahlung"]   == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["LetzteZahlung"]);
                }
            }

            // 2) offene Posten KORREKT: je Beleg/Rechnung die Bezahlt-Summe ALLER Zahlungen
            //    (auch außerhalb der Filter) zum Brutto ziehen, erst dann clampen und zählen.
            //    Jeder Beleg/jede Rechnung wird per DISTINCT nur EINMAL gezählt; Zahlungen auf
            //    nicht mehr vorhandene Belege (Brutto NULL) bleiben außen vor.
            using (var cmd = con.CreateCommand())
            {
                // Computes open items per invoice or document. Open is gross minus corrections,
                // clamped at 0, minus all payments, including those outside the filters. Example:
                // gross 100, corrections 20, paid 50 gives 80 - 50 = 30 open. With corrections of
                // 120, the clamp gives 0, so it counts as paid. The 0.005 threshold absorbs
                // rounding below half a cent.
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
                // This query adds no date parameters of its own; its subqueries limit the payment
                // sums to @fid from the same helper.
                Params(cmd, kpi, firmaId, von, bis, bankverbindungId, userId, suchtext);

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    // With no matching invoices, COUNT gives 0 and the CASE sums give NULL, which
                    // become 0.
                    kpi.AnzahlBelege   = r["AnzahlBelege"]   == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlBelege"]);
                    kpi.AnzahlOffen    = r["AnzahlOffen"]    == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlOffen"]);
                    kpi.AnzahlBezahlt  = r["AnzahlBezahlt"]  == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlBezahlt"]);
                    kpi.SummeOffen     = r["SummeOffen"]     == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeOffen"]);
                }
            }

            return kpi;
        }
// ============================================================
        // Übersicht je Bankverbindung (Konto-Journal / KPI)
        // ------------------------------------------------------------
        // EIN Weg: dieselbe Zahlungstabelle (eingangbuch_Zahlungseingaenge)
        // wie im gesamten eingangbuch-System. Das reale Konto ist
        // firma_bankverbindung_id.
        // ============================================================

        /// <summary>
        /// Belege (ER) eines bestimmten Kontos: alle eingangbuch-Belege, denen
        /// mindestens eine Buchung auf genau diesem Konto zugeordnet ist.
        /// </summary>
        public async Task<IReadOnlyList<BelegModel>> GetBelegeByBankverbindungAsync(int bankverbindungId)
        {
            // Returns the company's inbound invoices that have at least one payment on the given
            // bank account, newest invoice date first; an invoice with several such payments
            // appears once.
            var ctx = GetCtx();
            var list = new List<BelegModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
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
        /// Journal aller Buchungen eines Kontos (filterbar nach Zeitraum).
        /// </summary>
        public async Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungenByBankverbindungAsync(
            int bankverbindungId, DateTime? von = null, DateTime? bis = null)
        {
            // Returns the account's payments, newest first, optionally limited to a date range.
            var ctx = GetCtx();
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            var sql = new System.Text.StringBuilder();
            sql.Append(@"
SELECT z.*
FROM dbo.[eingangbuch_Zahlungseingaenge] z
WHERE z.firma_id = @firma_id
  AND z.firma_bankverbindung_id = @bankId");
            if (von.HasValue) sql.Append(" AND z.zahlungsdatum >= @von");
            // Here the upper bound is exclusive: bis becomes midnight of the following day, so the
            // whole bis day is still included. The overview uses an inclusive last-tick bound for
            // the same effect.
            if (bis.HasValue) sql.Append(" AND z.zahlungsdatum < @bis");
            sql.Append(" ORDER BY z.zahlungsdatum DESC, z.id DESC;");

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql.ToString();
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@bankId", bankverbindungId);
            if (von.HasValue) cmd.Parameters.AddWithValue("@von", von.Value.Date);
            // DateTime2 is set explicitly for this parameter, while @von gets its type from
            // AddWithValue.
            if (bis.HasValue) cmd.Parameters.Add("@bis", System.Data.SqlDbType.DateTime2).Value = bis.Value.Date.AddDays(1);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));

            return list;
        }

        /// <summary>
        /// KPIs je Konto: Summe bezahlt, letzte Zahlung, Zahlungen laufender
        /// Monat, Anzahl/Summe offene (unbezahlte) Rechnungen, Überfällige
        /// (unbezahlt + FaelligAm &lt; heute).
        /// </summary>
        public async Task<BankkontoUebersichtKpi> GetBankverbindungKpisAsync(int bankverbindungId)
        {
            // Fills the account KPIs from two queries: payment sums on the account, then open and
            // overdue amounts of the invoices that have a payment on it.
            var ctx = GetCtx();
            var kpi = new BankkontoUebersichtKpi { BankverbindungId = bankverbindungId };

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Summen aus der gemeinsamen Zahlungstabelle.
            using (var cmd = con.CreateCommand())
            {
                // These sums cover every payment on the account with no date filter, apart from
                // the current-month sum.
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
                // The first of the current month is computed from the local date.
                cmd.Parameters.AddWithValue("@monatStart", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.SummeBezahlt = r["SummeBezahlt"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeBezahlt"]);
                    kpi.LetzteZahlung = r["LetzteZahlung"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["LetzteZahlung"]);
                    kpi.SummeZahlungenLaufenderMonat = r["SummeMonat"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeMonat"]);
                }
            }

            // Offene Rechnungen auf diesem Konto.
            using (var cmd = con.CreateCommand())
            {
                // Open and overdue amounts come from each invoice's stored Bezahlt flag and
                // OffenerBetrag, not from summing payments. AnzahlRechnungen counts paid and
                // unpaid invoices alike.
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
                // Overdue means due strictly before today's local midnight, so an invoice due
                // today is not yet counted.
                cmd.Parameters.AddWithValue("@heute", DateTime.Today);

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    kpi.AnzahlRechnungen = r["AnzahlRechnungen"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlRechnungen"]);
                    kpi.SummeOffen = r["SummeOffen"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeOffen"]);
                    kpi.SummeUeberfaellig = r["SummeUeberfaellig"] == DBNull.Value ? 0m : Convert.ToDecimal(r["SummeUeberfaellig"]);
                    kpi.AnzahlUeberfaellig = r["AnzahlUeberfaellig"] == DBNull.Value ? 0 : Convert.ToInt32(r["AnzahlUeberfaellig"]);
                }
            }

            return kpi;
        }

        // Datenreader-Konversion: DBNull → null.
        internal static string GetString(object o) => o == DBNull.Value ? null : Convert.ToString(o);
        /// <summary>
        /// These converters turn DBNull into null so the overview can tell a missing value from 0;
        /// any other value goes through the Convert class.
        /// </summary>
        internal static int? GetInt(object o) => o == DBNull.Value ? null : (int?)Convert.ToInt32(o);
        internal static decimal? GetDecimal(object o) => o == DBNull.Value ? null : (decimal?)Convert.ToDecimal(o);
        internal static DateTime? GetDate(object o) => o == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(o);

        /// <summary>
        /// ■ Normalisierung: trim + collapse whitespace.
        /// </summary>
        internal static string Norm(string s)
        {
            // Returns an empty string instead of null for blank input, so callers can test with
            // IsNullOrWhiteSpace. Example: "  a \t b " becomes "a b".
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;

            s = s.Trim();
            s = Regex.Replace(s, @"\s+", " ");
            return s;
        }
    }
}
