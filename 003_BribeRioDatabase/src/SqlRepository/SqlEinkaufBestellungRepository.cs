/*
 * Stores purchase orders (headers in EinkaufBestellungen, lines in EinkaufBestellPositionen) and
 * the company-defined capture fields with their values in SQL Server through
 * Microsoft.Data.SqlClient, and passes goods receipts to a stored procedure. Every method opens
 * its own connection from the injected factory and reads the company, and where needed the user,
 * from the providers at that moment. All hand-written SELECT, UPDATE and DELETE statements
 * restrict by firma_id. Simple reads and single-row writes run without a transaction, while
 * AddBestellungAsync, SaveFeldWerteAsync and SpeichereVorgangAsync wrap their multi-step writes in
 * one transaction that is rolled back on any exception. SpeichereVorgangAsync adds a version check
 * on the header, row locks, and a guard against deleting positions that already carry delivered or
 * cancelled quantities.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Einkauf;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Bestellungen + Positionen im Einkauf.
    /// </summary>
    public class SqlEinkaufBestellungRepository : IEinkaufBestellungRepository, BribeRio.Database.Lager.IEinkaufWareneingangAtomarRepository
    {
        /// <summary>
        /// Called once per operation, and every method disposes the connection it receives, so the
        /// factory must return a new, unopened instance on each call.
        /// </summary>
        private readonly Func<Microsoft.Data.SqlClient.SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked on each call rather than once, so a change of the active company takes effect
        /// with the next repository call.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// May return null; GetCtx then uses Guid.Empty instead.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Shared by all calls; it produces the INSERT and UPDATE plans whose SQL and parameter
        /// filling the write methods use.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        /// <summary>
        /// All three delegates are required, so a missing one fails here rather than on first use.
        /// </summary>
        public SqlEinkaufBestellungRepository(
            Func<Microsoft.Data.SqlClient.SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Takes a fresh snapshot of company and user for one operation. A missing user becomes
        /// Guid.Empty, and its string form is what ends up in ErstelltVon and GeaendertVon.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            Guid userId = _userIdProvider() ?? Guid.Empty;
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId);
        }

        /// <summary>Spalten, die beim Aendern des Kopfs ueber den Vorgang nie geschrieben werden.</summary>
        private static readonly string[] KopfNieBeimAendern = EinkaufSpalten367.KopfNieUeberVorgang
            .Concat(new[] { "ErstelltAm", "ErstelltVon" }).ToArray();

        /// <summary>Spalten, die beim Aendern einer Position ueber den Vorgang nie geschrieben werden.</summary>
        private static readonly string[] PositionNieBeimAendern = EinkaufSpalten367.PositionNieUeberVorgang
            .Concat(new[] { "GelieferteMenge", "StornierteMenge", "BestellungId" }).ToArray();

        // ---- Atomarer Wareneingang ----
        /// <summary>
        /// Ruft <c>dbo.EinkaufWareneingangAtomar</c> auf: der ganze Wareneingang wird in einem
        /// Aufruf gebucht. Scheitert eine Stelle, scheitern alle zusammen.
        /// </summary>
        public async Task<BribeRio.Database.Lager.EinkaufWareneingangStand> BucheWareneingangAtomarAsync(
            BribeRio.Database.Lager.EinkaufWareneingangAuftrag auftrag)
        {
            // The order must carry exactly the company and user of the current context; otherwise
            // nothing is sent to the database.
            var ctx = GetCtx();
            if (auftrag.FirmaId != ctx.firma_id || auftrag.BenutzerId != ctx.UserId)
                throw new InvalidOperationException("Wareneingang gehört nicht zur angemeldeten Firma oder zum Benutzer.");

            // Builds one structure for the whole receipt; it is sent as a single compact JSON
            // string, so the procedure can book everything in one call.
            var format = BribeRio.Database.Lager.EinkaufWareneingangsFormat.Erstelle(auftrag);

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "dbo.EinkaufWareneingangAtomar";
            // A size of -1 makes the parameter NVARCHAR(MAX), so the length of the JSON is not
            // capped by the parameter definition.
            cmd.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(
                "@auftrag", SqlDbType.NVarChar, -1)
            { Value = format.ToString(Newtonsoft.Json.Formatting.None) });
            try
            {
                // The procedure answers with one scalar value; Convert.ToString turns it into the
                // text that LiesStand parses into the resulting stand.
                object? r = await cmd.ExecuteScalarAsync();
                return BribeRio.Database.Lager.EinkaufWareneingangsFormat.LiesStand(Convert.ToString(r));
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number >= 52560 && ex.Number <= 52565)
            {
                // Geschaeftsablehnungen der Prozedur: deren Meldungstext wird unveraendert weitergereicht.
                throw new InvalidOperationException(ex.Message, ex);
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 2812)
            {
                // Error number 2812 is reported as the missing database migration. Any other
                // SqlException propagates unchanged.
                throw new InvalidOperationException(
                    "Für sicheren Wareneingang fehlt Datenbankmigration255.", ex);
            }
        }

        // ---- Kopf ----

        public async Task<List<EinkaufBestellung>> GetBestellungenAsync(EinkaufBestellStatus? status = null)
        {
            var list = new List<EinkaufBestellung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Newest orders first; Id breaks ties between orders with the same ErstelltAm.
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND (@status IS NULL OR Status = @status)
ORDER BY ErstelltAm DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // A null filter is sent as DBNull, so '@status IS NULL' is true and every status is
            // returned. Otherwise the enum's integer value is compared with the Status column.
            cmd.Parameters.AddWithValue("@status", (object?)(int?)status ?? DBNull.Value);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EinkaufBestellung>(r));
            return list;
        }

        /// <summary>
        /// Same ordering as GetBestellungenAsync, limited to one supplier of the current company.
        /// An unknown supplier yields an empty list.
        /// </summary>
        public async Task<List<EinkaufBestellung>> GetBestellungenByLieferantAsync(int lieferantId)
        {
            var list = new List<EinkaufBestellung>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id AND LieferantId = @lid
ORDER BY ErstelltAm DESC, Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@lid", lieferantId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EinkaufBestellung>(r));
            return list;
        }

        // Drei getrennte, fest formulierte Abfragen je Nummernart: kein dynamisches SQL.
        private const string SucheNachSendungsnummer = @"
SELECT TOP 50 * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND LTRIM(RTRIM(Sendungsnummer)) COLLATE Latin1_General_CI_AS = @wert
ORDER BY Id DESC;";

        /// <summary>
        /// Like the other two searches, this trims the stored value and compares it
        /// case-insensitively through the collation. A column value of ' ab12 ' therefore matches
        /// the input 'AB12'. At most the 50 highest Ids are returned per search.
        /// </summary>
        private const string SucheNachLieferantBestellNr = @"
SELECT TOP 50 * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND LTRIM(RTRIM(LieferantBestellNr)) COLLATE Latin1_General_CI_AS = @wert
ORDER BY Id DESC;";

        private const string SucheNachRechnungsNr = @"
SELECT TOP 50 * FROM dbo.EinkaufBestellungen
WHERE firma_id = @firma_id
  AND LTRIM(RTRIM(RechnungsNr)) COLLATE Latin1_General_CI_AS = @wert
ORDER BY Id DESC;";

        /// <summary>
        /// Alle Eingaben werden einzeln abgefragt und per <see cref="EinkaufBestellung.Id"/> zusammengeführt
        /// (kein dynamisches SQL).
        /// </summary>
        public async Task<List<EinkaufBestellung>> FindeBestellungenMitNummernAsync(
          string? sendungsnummer,
          string? lieferantBestellNr,
          string? rechnungsNr)
        {
            // Null and whitespace-only inputs become empty strings and are skipped below, so only
            // the numbers actually filled in are searched.
            string sn = (sendungsnummer ?? "").Trim();
            string lb = (lieferantBestellNr ?? "").Trim();
            string rn = (rechnungsNr ?? "").Trim();

            var list = new List<EinkaufBestellung>();
            // When no number is given, the method returns an empty list without opening a
            // connection.
            if (sn.Length == 0 && lb.Length == 0 && rn.Length == 0) return list;

            using var con = _connectionFactory();
            await con.OpenAsync();
            // Shared by up to three searches so that an order found by several numbers appears
            // once, at the place of its first hit. For example, Sendungsnummer hits 7 and 5 and
            // RechnungsNr hits 5 and 3, which gives the list 7, 5, 3.
            var gesehen = new HashSet<int>();

            if (sn.Length > 0)
                await LadeAsync(con, SucheNachSendungsnummer, sn, list, gesehen);

            if (lb.Length > 0)
                await LadeAsync(con, SucheNachLieferantBestellNr, lb, list, gesehen);

            if (rn.Length > 0)
                await LadeAsync(con, SucheNachRechnungsNr, rn, list, gesehen);

            return list;
        }

        /// <summary>
        /// Runs one fixed query on the caller's open connection and appends only rows whose Id is
        /// new to gesehen. The reader is disposed on return, so the next search can reuse the same
        /// connection.
        /// </summary>
        private async Task LadeAsync(Microsoft.Data.SqlClient.SqlConnection con, string abfrage, string wert,
            List<EinkaufBestellung> ziel, HashSet<int> gesehen)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = abfrage;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@wert", wert);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var b = SqlModelMapper.Map<EinkaufBestellung>(r);
                if (gesehen.Add(b.Id))
                    ziel.Add(b);
            }
        }

        public async Task<EinkaufBestellung?> GetBestellungByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            EinkaufBestellung? kopf = null;
            // The header command and its reader are disposed at the end of this block before
            // positions are queried on the same connection. Without MARS, a SqlConnection serves
            // only one open reader at a time.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.EinkaufBestellungen
WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    kopf = SqlModelMapper.Map<EinkaufBestellung>(r);
            }
            // An unknown id, or an id belonging to another company, yields null and no position
            // query is run.
            if (kopf == null) return null;
            // The positions come from a second query outside any transaction, so they show the
            // table as it is at that later moment.
            kopf.Positionen = new ObservableCollection<EinkaufBestellPosition>(await GetPositionenInternalAsync(con, id));
            return kopf;
        }

        // ---- Positionen ----

        public async Task<List<EinkaufBestellPosition>> GetPositionenAsync(int bestellungId)
        {
            // Returns the positions of one order, sorted by Position and then Id. An unknown
            // order, or one belonging to another company, gives an empty list.
            using var con = _connectionFactory();
            await con.OpenAsync();
            return await GetPositionenInternalAsync(con, bestellungId);
        }

        /// <summary>Alle Einkaufs-Positionen dieser Firma.</summary>
        public async Task<List<EinkaufBestellPosition>> GetAllePositionenAsync()
        {
            var list = new List<EinkaufBestellPosition>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Sorted by order first, then within each order the same way as
            // GetPositionenInternalAsync.
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellPositionen
WHERE firma_id = @firma_id
ORDER BY BestellungId, Position, Id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EinkaufBestellPosition>(r));
            return list;
        }

        /// <summary>
        /// Expects an already open connection that the caller owns and disposes. The firma_id
        /// filter means an order id of another company returns nothing.
        /// </summary>
        private async Task<List<EinkaufBestellPosition>> GetPositionenInternalAsync(Microsoft.Data.SqlClient.SqlConnection con, int bestellungId)
        {
            var list = new List<EinkaufBestellPosition>();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.EinkaufBestellPositionen
WHERE BestellungId = @bid AND firma_id = @firma_id
ORDER BY Position, Id;";
            cmd.Parameters.AddWithValue("@bid", bestellungId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EinkaufBestellPosition>(r));
            return list;
        }

        public async Task<EinkaufBestellung> AddBestellungAsync(EinkaufBestellung kopf, List<EinkaufBestellPosition> positionen)
        {
            if (kopf == null) throw new ArgumentNullException(nameof(kopf));
            // Both stamps use local time. Below, ErstelltVon is kept if the caller supplied one,
            // while GeaendertVon always becomes the current user.
            kopf.ErstelltAm = DateTime.Now;
            kopf.GeaendertAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();
            string? userIdStr = ctx.UserId.ToString();
            if (string.IsNullOrWhiteSpace(kopf.ErstelltVon)) kopf.ErstelltVon = userIdStr;
            kopf.GeaendertVon = userIdStr;

            // Header and all positions are inserted in one transaction, so afterwards either all
            // of these rows exist or none do.
            using var tx = con.BeginTransaction();
            try
            {
                var insert = await _builder.BuildInsertAsync<EinkaufBestellung>(con,
                    "EinkaufBestellungen", tx, EinkaufSpalten367.Kopf);
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = insert.Sql;
                    insert.FillParams(cmd, kopf, ctx);
                    // The builder's INSERT runs as a scalar query and its result is taken as the
                    // new Id, which the positions below need as their BestellungId.
                    object? newId = await cmd.ExecuteScalarAsync();
                    kopf.Id = Convert.ToInt32(newId);
                    kopf.FirmaId = ctx.firma_id;
                }

                if (positionen != null && positionen.Count > 0)
                {
                    // The insert plan is built once and reused for every position.
                    var posPlan = await _builder.BuildInsertAsync<EinkaufBestellPosition>(con,
                        "EinkaufBestellPositionen", tx, EinkaufSpalten367.Position);
                    // Positions are numbered 0, 1, 2 … in list order, which overwrites any
                    // Position value the caller set.
                    int pos = 0;
                    foreach (var p in positionen)
                    {
                        p.BestellungId = kopf.Id;
                        p.FirmaId = ctx.firma_id;
                        p.Position = pos++;
                        using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = posPlan.Sql;
                        posPlan.FillParams(cmd, p, ctx);
                        object? pid = await cmd.ExecuteScalarAsync();
                        p.Id = Convert.ToInt32(pid);
                    }
                    // Replaced only when positions were given; with null or an empty list,
                    // kopf.Positionen stays as the caller left it.
                    kopf.Positionen = new ObservableCollection<EinkaufBestellPosition>(positionen);
                }

                tx.Commit();
                return kopf;
            }
            catch
            {
                // After the rollback, the header Id goes back to 0 so the object does not refer to
                // a row that was never committed. The exception is then rethrown.
                tx.Rollback();
                kopf.Id = 0;
                throw;
            }
        }

        public async Task UpdateBestellungAsync(EinkaufBestellung kopf)
        {
            if (kopf == null) throw new ArgumentNullException(nameof(kopf));
            kopf.GeaendertAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();
            kopf.GeaendertVon = ctx.UserId.ToString();
            // A single UPDATE keyed by id and firma_id, with no transaction and no version check.
            // The affected row count is not examined here.
            var plan = await _builder.BuildUpdateAsync<EinkaufBestellung>(con, "EinkaufBestellungen",
                 "id", "firma_id", null, EinkaufSpalten367.Kopf);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kopf, ctx, kopf.Id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Works like UpdateBestellungAsync on one position, but no modification stamp is set on
        /// the object.
        /// </summary>
        public async Task UpdatePositionAsync(EinkaufBestellPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<EinkaufBestellPosition>(con, "EinkaufBestellPositionen",
                 "id", "firma_id", null, EinkaufSpalten367.Position);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, ctx, position.Id);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<EinkaufBestellPosition> AddPositionAsync(EinkaufBestellPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            // A position can only be attached to a positive order id; anything else is rejected
            // before a connection opens.
            if (position.BestellungId <= 0)
                throw new ArgumentException("BestellungId muss gesetzt sein.", nameof(position));

            using var con = _connectionFactory();
            await con.OpenAsync();
            var ctx = GetCtx();
            // The company always comes from the context, whatever the caller set. With a null
            // transaction the insert runs on its own.
            position.FirmaId = ctx.firma_id;
            var plan = await _builder.BuildInsertAsync<EinkaufBestellPosition>(con, "EinkaufBestellPositionen",
                 null, EinkaufSpalten367.Position);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, position, ctx);
            object? newId = await cmd.ExecuteScalarAsync();
            // The scalar result of the builder's INSERT becomes the position's Id.
            position.Id = Convert.ToInt32(newId);
            return position;
        }

        public async Task DeletePositionAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // An unknown id, or one of another company, affects no row, and that is not reported.
            cmd.CommandText = "DELETE FROM dbo.EinkaufBestellPositionen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteBestellungAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The order's field values are deleted first, then the header, as one batch in which
            // each statement is restricted to the current company.
            cmd.CommandText = "DELETE FROM dbo.EinkaufFeldWerte WHERE BestellungId = @id AND firma_id = @firma_id; DELETE FROM dbo.EinkaufBestellungen WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>„Nicht ins Lager“ setzen oder zuruecknehmen. Falsche Firma oder Id trifft keine Zeile: das ist ein
        /// Fehler, kein stiller Erfolg.</summary>
        public async Task SetzeOhneLagerbuchungAsync(int bestellungId, bool gesetzt, string? von)
        {
            // Ids of zero or below are rejected before any database access.
            if (bestellungId <= 0)
                throw new ArgumentOutOfRangeException(nameof(bestellungId), bestellungId, null);

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // When set, the mark gets the server's UTC time and the name; when cleared, both
            // columns become NULL.
            cmd.CommandText = @"
UPDATE dbo.EinkaufBestellungen
   SET ohne_lagerbuchung_am  = CASE WHEN @gesetzt = 1 THEN SYSUTCDATETIME() ELSE NULL END,
       ohne_lagerbuchung_von = CASE WHEN @gesetzt = 1 THEN @von ELSE NULL END
 WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@gesetzt", gesetzt);
            // A blank or null name is stored as NULL; any other name is trimmed first.
            cmd.Parameters.AddWithValue("@von", string.IsNullOrWhiteSpace(von) ? (object)DBNull.Value : von!.Trim());
            cmd.Parameters.AddWithValue("@id", bestellungId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            int n;
            // SQL error 207 is turned into EinkaufNichtEingerichtetException with the key
            // nicht_ins_lager; other errors propagate unchanged.
            try { n = await cmd.ExecuteNonQueryAsync(); }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 207)
            {
                throw new BribeRio.SharedModels.Einkauf.EinkaufNichtEingerichtetException("nicht_ins_lager", ex);
            }
            if (n == 0)
                throw new InvalidOperationException(
                    $"„Nicht ins Lager“: Die Bestellung {bestellungId} gibt es nicht mehr, oder sie gehört zu einer anderen Firma.");
        }

        // ---- Einkaufsvorgang: Kopf + Positionen an einem Stueck, mit Versionspruefung ----

        /// <summary>
        /// Speichert den Kopf und alle Positionen des Einkaufvorgangs in EINER Transaktion, mit
        /// Versionspruefung ueber EinkaufBestellungen.version.
        /// </summary>
        public async Task<BribeRio.SharedModels.Einkauf.EinkaufVorgangGespeichert> SpeichereVorgangAsync(
            EinkaufBestellung kopf,
            IReadOnlyList<EinkaufBestellPosition> positionen,
            int? erwarteteVersion)
        {
            if (kopf == null) throw new ArgumentNullException(nameof(kopf));
            if (positionen == null) throw new ArgumentNullException(nameof(positionen));

            // Context, user string and timestamp are taken once, so the header and every step of
            // this save use the same values.
            var ctx = GetCtx();
            var benutzer = ctx.UserId.ToString();
            var jetzt = DateTime.Now;

            // Vorher-Werte fuer den Rollback.
            var kopfVorher = (kopf.ErstelltAm, kopf.ErstelltVon, kopf.GeaendertAm, kopf.GeaendertVon);
            // Captured by index so the catch block can restore each position object's fields that
            // this method overwrites.
            var positionenVorher = positionen.Select(p => (p.BestellungId, p.FirmaId, p.Position)).ToList();

            using var con = _connectionFactory();
            await con.OpenAsync();
            // One transaction covers the header write, deletions, updates, inserts and the final
            // version read.
            using var tx = con.BeginTransaction();

            try
            {
                // 1) Kopf
                int bestellungId;
                // An Id of 0 or below means a new header: it is inserted with creation and change
                // stamps set to now and the current user, and no version check applies.
                if (kopf.Id <= 0)
                {
                    kopf.ErstelltAm = jetzt;
                    kopf.GeaendertAm = jetzt;
                    kopf.ErstelltVon = benutzer;
                    kopf.GeaendertVon = benutzer;

                    // The new Id is kept only in bestellungId and is not assigned to kopf.Id, so
                    // callers take it from the returned result.
                    var insert = await _builder.BuildInsertAsync<EinkaufBestellung>(con,
                        "EinkaufBestellungen", tx, EinkaufSpalten367.KopfNieUeberVorgang);
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = insert.Sql;
                    insert.FillParams(cmd, kopf, ctx);

                    object? newId = await cmd.ExecuteScalarAsync();
                    bestellungId = Convert.ToInt32(newId);
                }
                else
                {
                    bestellungId = kopf.Id;
                    // Locks the header row until commit or rollback, so two saves of the same
                    // order run one after the other. A missing row or a foreign company gives
                    // null.
                    var aktuelleVersion = await KopfVersionGesperrtAsync(con, tx, bestellungId, ctx.firma_id);
                    if (aktuelleVersion == null) throw new BribeRio.SharedModels.Einkauf.EinkaufVorgangKonfliktException("nicht_gefunden");
                    // Without an expected version, only existence is checked. For example, an
                    // expected version of 3 against a stored 4 aborts with inzwischen_geaendert
                    // before anything is written.
                    if (erwarteteVersion.HasValue && aktuelleVersion.Value != erwarteteVersion.Value)
                        throw new BribeRio.SharedModels.Einkauf.EinkaufVorgangKonfliktException("inzwischen_geaendert");

                    kopf.GeaendertAm = jetzt;
                    kopf.GeaendertVon = benutzer;

                    // KopfNieBeimAendern adds ErstelltAm and ErstelltVon to the excluded columns,
                    // so changing an existing header never rewrites its creation stamp.
                    var update = await _builder.BuildUpdateAsync<EinkaufBestellung>(con, "EinkaufBestellungen",
                        "id", "firma_id", tx, KopfNieBeimAendern);
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = update.Sql;
                    update.FillParams(cmd, kopf, ctx, bestellungId);
                    await cmd.ExecuteNonQueryAsync();
                }

                // 2) Positionen
                // NACH dem Kopf: BestellungId muss stehen, bevor der Positionsschutz den Bestand liest.
                var bestehende = await PositionenGesperrtAsync(con, tx, bestellungId, ctx.firma_id);

                // Eine Position mit gelieferter oder stornierter Menge darf nicht geloescht werden.
                static bool Traegt(decimal geliefert, decimal mindermenge)
                    => geliefert > 0m || mindermenge > 0m;

                // Ids the caller still lists. New positions (Id 0 or below) have no row yet and
                // are left out.
                var positionsIdsImKopf = positionen
                    .Where(p => p.Id > 0)
                    .Select(p => p.Id)
                    .ToHashSet();

                // Existing rows that the caller no longer lists are deleted, lowest Id first. This
                // query is enumerated twice, but bestehende does not change in between.
                var zuLoeschen = bestehende.Keys.Except(positionsIdsImKopf).OrderBy(k => k);
                // Every candidate is checked before any is deleted, so one guarded position stops
                // the save before any DELETE runs. For example, GelieferteMenge 0 with
                // StornierteMenge 2 still blocks; the conflict carries that position's Id in
                // invariant format.
                foreach (var pid in zuLoeschen)
                {
                    var (geliefert, minder) = bestehende[pid];
                    if (Traegt(geliefert, minder))
                    {
                        throw new BribeRio.SharedModels.Einkauf.EinkaufVorgangKonfliktException(
                            "position_geliefert", pid.ToString(CultureInfo.InvariantCulture));
                    }
                }

                // Each DELETE is also restricted to this order's BestellungId and the company, so
                // only rows locked above can be removed.
                foreach (var pid in zuLoeschen)
                {
                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM dbo.EinkaufBestellPositionen WHERE Id = @id AND BestellungId = @bid AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", pid);
                    cmd.Parameters.AddWithValue("@bid", bestellungId);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await cmd.ExecuteNonQueryAsync();
                }

                var positionsIdsNachher = new List<int>(positionen.Count);
                // Each plan is built on first need and then reused for every later position of the
                // same kind.
                SqlAutoCommandBuilder.SqlInsertPlan<EinkaufBestellPosition>? einfuegen = null;
                SqlAutoCommandBuilder.SqlUpdatePlan<EinkaufBestellPosition>? aendern = null;
                for (int i = 0; i < positionen.Count; i++)
                {
                    var p = positionen[i];
                    p.BestellungId = bestellungId;
                    p.FirmaId = ctx.firma_id;
                    // Position is renumbered 0, 1, 2 … from the list index, so the list order
                    // becomes the stored order.
                    p.Position = i;

                    using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;

                    // New positions are inserted. Their generated Id goes into positionsIdsNachher
                    // but is not written back to p.Id.
                    if (p.Id <= 0)
                    {
                        einfuegen ??= await _builder.BuildInsertAsync<EinkaufBestellPosition>(con,
                            "EinkaufBestellPositionen", tx, EinkaufSpalten367.PositionNieUeberVorgang);
                        cmd.CommandText = einfuegen.Sql;
                        einfuegen.FillParams(cmd, p, ctx);
                        object? newId = await cmd.ExecuteScalarAsync();
                        positionsIdsNachher.Add(Convert.ToInt32(newId));
                    }
                    else
                    {
                        // Nur Positionen, deren Id zur Bestellung gehoert.
                        if (!bestehende.ContainsKey(p.Id))
                            throw new BribeRio.SharedModels.Einkauf.EinkaufVorgangKonfliktException("inzwischen_geaendert");
                        // PositionNieBeimAendern keeps GelieferteMenge, StornierteMenge and
                        // BestellungId out of the update. A save therefore cannot move a position
                        // to another order or change the quantities the delete guard reads.
                        aendern ??= await _builder.BuildUpdateAsync<EinkaufBestellPosition>(con, "EinkaufBestellPositionen",
                            "id", "firma_id", tx, PositionNieBeimAendern);
                        cmd.CommandText = aendern.Sql;
                        aendern.FillParams(cmd, p, ctx, p.Id);
                        await cmd.ExecuteNonQueryAsync();
                        // positionsIdsNachher follows the order of the input list, with one Id per
                        // position, whether inserted or updated.
                        positionsIdsNachher.Add(p.Id);
                    }
                }

                // Read again after all writes and before commit. A null here becomes version 0 in
                // the result.
                var versionNachher = await KopfVersionGesperrtAsync(con, tx, bestellungId, ctx.firma_id);
                tx.Commit();
                return new BribeRio.SharedModels.Einkauf.EinkaufVorgangGespeichert(
                    bestellungId, versionNachher ?? 0, positionsIdsNachher);
            }
            catch
            {
                // An InvalidOperationException from the rollback is swallowed, so the exception
                // rethrown below is always the one that caused the failure.
                try { tx.Rollback(); }
                catch (InvalidOperationException) { /* zweimal Rollback oder Rollback auf toten Client ist harmlos */ }

                // Restores the stamps overwritten above, so the caller's header object looks as it
                // did before the attempt.
                kopf.ErstelltAm = kopfVorher.ErstelltAm;
                kopf.ErstelltVon = kopfVorher.ErstelltVon;
                kopf.GeaendertAm = kopfVorher.GeaendertAm;
                kopf.GeaendertVon = kopfVorher.GeaendertVon;
                // Positionen: BestellungId/FirmaId/Position zurück.
                for (int i = 0; i < positionen.Count; i++)
                {
                    var p = positionen[i];
                    var v = positionenVorher[i];
                    p.BestellungId = v.BestellungId;
                    p.FirmaId = v.FirmaId;
                    p.Position = v.Position;
                }
                // The original exception propagates. Database-generated Ids from this attempt were
                // never written into kopf or the positions.
                throw;
            }
        }

        /// <summary>Aktuelle Version des Kopfs unter Zeilensperre (UPDLOCK/HOLDLOCK); null = Kopf fehlt.</summary>
        private static async Task<int?> KopfVersionGesperrtAsync(
            Microsoft.Data.SqlClient.SqlConnection con,
            Microsoft.Data.SqlClient.SqlTransaction tx,
            int id,
            int firmaId)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT version FROM dbo.EinkaufBestellungen WITH (UPDLOCK, HOLDLOCK) WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            var s = await cmd.ExecuteScalarAsync();
            // A missing row and a NULL version both give null. SpeichereVorgangAsync treats that
            // as nicht_gefunden before writing and as 0 after writing.
            return s == null || s is DBNull ? (int?)null : Convert.ToInt32(s);
        }

        /// <summary>Positionsstand unter Zeilensperre: je Id GelieferteMenge und StornierteMenge
        /// fuer den Loeschschutz.</summary>
        private static async Task<Dictionary<int, (decimal Geliefert, decimal Minder)>> PositionenGesperrtAsync(
            Microsoft.Data.SqlClient.SqlConnection con,
            Microsoft.Data.SqlClient.SqlTransaction tx,
            int bestellungId,
            int firmaId)
        {
            // Keyed by position Id. Each value holds the delivered and the cancelled quantity,
            // with NULL read as 0 through ISNULL.
            var stand = new Dictionary<int, (decimal Geliefert, decimal Minder)>();
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // UPDLOCK/HOLDLOCK bis zum Ende der Transaktion: eine parallel geoeffnete Eingangsbuchung sieht die sperrenden Positionen erst nach Commit bzw. Rollback.
            cmd.CommandText = @"
SELECT Id, ISNULL(GelieferteMenge, 0), ISNULL(StornierteMenge, 0)
FROM dbo.EinkaufBestellPositionen WITH (UPDLOCK, HOLDLOCK)
WHERE BestellungId = @bid AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@bid", bestellungId);
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                stand[r.GetInt32(0)] = (Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture),
                                        Convert.ToDecimal(r.GetValue(2), CultureInfo.InvariantCulture));
            return stand;
        }

        // ============================================================
        // Eigene Erfassungsfelder (EinkaufFeld / EinkaufFeldWert)
        // ============================================================
        public async Task<List<EinkaufFeld>> GetFelderAsync()
        {
            var liste = new List<EinkaufFeld>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Fields of the current company in display order, with Feldname deciding between equal
            // Reihenfolge values.
            cmd.CommandText = @"
SELECT Id, firma_id, Feldname, Feldtyp, Reihenfolge, IstPflicht, ErstelltAm
  FROM dbo.EinkaufFelder
 WHERE firma_id = @firma_id
 ORDER BY Reihenfolge, Feldname;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Columns are read by position, so the order of the SELECT list must match these
                // indexes.
                liste.Add(new EinkaufFeld
                {
                    Id = reader.GetInt32(0),
                    FirmaId = reader.GetInt32(1),
                    Feldname = reader.GetString(2),
                    Feldtyp = reader.GetInt32(3),
                    Reihenfolge = reader.GetInt32(4),
                    IstPflicht = reader.GetBoolean(5),
                    ErstelltAm = reader.GetDateTime(6)
                });
            }
            return liste;
        }

        public async Task<EinkaufFeld> AddFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            // The company is always taken from the provider, whatever the caller set.
            feld.FirmaId = _firmaIdProvider();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // ErstelltAm is set by the server in UTC and is not copied back into the object; only
            // the Id returned by OUTPUT INSERTED.Id is. A null Feldname is stored as an empty
            // string.
            cmd.CommandText = @"
INSERT INTO dbo.EinkaufFelder (firma_id, Feldname, Feldtyp, Reihenfolge, IstPflicht, ErstelltAm)
OUTPUT INSERTED.Id
VALUES (@firma_id, @feldname, @feldtyp, @reihenfolge, @pflicht, SYSUTCDATETIME());";
            cmd.Parameters.AddWithValue("@firma_id", feld.FirmaId);
            cmd.Parameters.AddWithValue("@feldname", feld.Feldname ?? "");
            cmd.Parameters.AddWithValue("@feldtyp", feld.Feldtyp);
            cmd.Parameters.AddWithValue("@reihenfolge", feld.Reihenfolge);
            cmd.Parameters.AddWithValue("@pflicht", feld.IstPflicht);
            object? newId = await cmd.ExecuteScalarAsync();
            feld.Id = Convert.ToInt32(newId);
            return feld;
        }

        public async Task UpdateFeldAsync(EinkaufFeld feld)
        {
            ArgumentNullException.ThrowIfNull(feld);
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Company and creation time stay unchanged. The firma_id filter makes an Id of another
            // company affect no row.
            cmd.CommandText = @"
UPDATE dbo.EinkaufFelder
   SET Feldname = @feldname, Feldtyp = @feldtyp,
       Reihenfolge = @reihenfolge, IstPflicht = @pflicht
 WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", feld.Id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@feldname", feld.Feldname ?? "");
            cmd.Parameters.AddWithValue("@feldtyp", feld.Feldtyp);
            cmd.Parameters.AddWithValue("@reihenfolge", feld.Reihenfolge);
            cmd.Parameters.AddWithValue("@pflicht", feld.IstPflicht);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteFeldAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The field's values are removed across all orders of this company first, then the
            // field itself, in one batch.
            cmd.CommandText = @"
DELETE FROM dbo.EinkaufFeldWerte WHERE FeldId = @id AND firma_id = @firma_id;
DELETE FROM dbo.EinkaufFelder    WHERE Id     = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<EinkaufFeldWert>> GetFeldWerteAsync(int bestellungId)
        {
            var liste = new List<EinkaufFeldWert>();
            // A non-positive id returns an empty list without any database call.
            if (bestellungId <= 0) return liste;
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT Id, firma_id, BestellungId, FeldId, Wert
  FROM dbo.EinkaufFeldWerte
 WHERE BestellungId = @bestellung_id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@bestellung_id", bestellungId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A NULL Wert is returned as an empty string.
                liste.Add(new EinkaufFeldWert
                {
                    Id = reader.GetInt32(0),
                    FirmaId = reader.GetInt32(1),
                    BestellungId = reader.GetInt32(2),
                    FeldId = reader.GetInt32(3),
                    Wert = reader.IsDBNull(4) ? "" : reader.GetString(4)
                });
            }
            return liste;
        }

        /// <summary>
        /// Schreibt pro Feld den aktuellen Wert der Bestellung. Bestehende Werte dieser Bestellung werden
        /// mit DELETE gelöscht; dann gemäß der Liste eine neue Zeile je Feld geschrieben (Werte leer → kein INSERT).
        /// </summary>
        public async Task SaveFeldWerteAsync(int bestellungId, List<EinkaufFeldWert> werte)
        {
            // A non-positive id returns without doing anything and without an error.
            if (bestellungId <= 0) return;
            var firma = _firmaIdProvider();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var tx = con.BeginTransaction();
            try
            {
                // Replace-all: every stored value of the order is deleted first, then the list is
                // written again, all inside one transaction.
                using (var loeschen = con.CreateCommand())
                {
                    loeschen.Transaction = tx;
                    loeschen.CommandText = "DELETE FROM dbo.EinkaufFeldWerte WHERE BestellungId = @bestellung_id AND firma_id = @firma_id;";
                    loeschen.Parameters.AddWithValue("@bestellung_id", bestellungId);
                    loeschen.Parameters.AddWithValue("@firma_id", firma);
                    await loeschen.ExecuteNonQueryAsync();
                }
                // A null list only clears the values. An entry with a blank Wert gets no row, so
                // blanking a field removes its value. The list is not deduplicated by FeldId here.
                foreach (var w in werte ?? new List<EinkaufFeldWert>())
                {
                    if (string.IsNullOrWhiteSpace(w.Wert)) continue;
                    using var ins = con.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = @"
INSERT INTO dbo.EinkaufFeldWerte (firma_id, BestellungId, FeldId, Wert)
VALUES (@firma_id, @bestellung_id, @feld_id, @wert);";
                    ins.Parameters.AddWithValue("@firma_id", firma);
                    ins.Parameters.AddWithValue("@bestellung_id", bestellungId);
                    ins.Parameters.AddWithValue("@feld_id", w.FeldId);
                    ins.Parameters.AddWithValue("@wert", w.Wert);
                    await ins.ExecuteNonQueryAsync();
                }
                tx.Commit();
            }
            catch
            {
                // A failure in the delete or any insert undoes the whole replacement, so the old
                // values remain.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Bestellnummer <c>EK-{Jahr}-{nnnn}</c> — fortlaufende Nummer je Firma und Jahr.
        /// </summary>
        public async Task<string> GenerateBestellNrAsync()
        {
            // The year comes from the local date and forms the prefix "EK-" plus the year plus
            // "-".
            int jahr = DateTime.Today.Year;
            string praefix = $"EK-{jahr}-";
            int firmaId = _firmaIdProvider();

            using var con = _connectionFactory();
            await con.OpenAsync();

            int hoechste = 0;
            using (var cmd = con.CreateCommand())
            {
                // Finds the highest four-character numeric suffix among this company's numbers
                // that are exactly the prefix plus four digits. Other formats are ignored: with
                // existing suffixes 0041 and X7, the result is 41.
                cmd.CommandText = @"
SELECT MAX(CAST(RIGHT(BestellNr, 4) AS INT))
  FROM dbo.EinkaufBestellungen
 WHERE firma_id = @firma_id
   AND BestellNr LIKE @praefix + '____'
   AND LEN(BestellNr) = LEN(@praefix) + 4
   AND RIGHT(BestellNr, 4) NOT LIKE '%[^0-9]%';";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@praefix", praefix);
                object? r = await cmd.ExecuteScalarAsync();
                // When no number matches, hoechste stays 0, so the first candidate is 0001.
                if (r != null && r != DBNull.Value)
                    hoechste = Convert.ToInt32(r);
            }

            // Bereits vergebene Nummern werden übersprungen.
            int lfd = hoechste + 1;
            // Tries at most 999 consecutive candidates starting at hoechste+1 and returns the
            // first one no order of this company uses. For example, with hoechste 41 and 0042
            // taken, it returns 0043.
            while (lfd < hoechste + 1000)
            {
                // D4 pads to at least four digits, so 42 becomes 0042.
                string kandidat = $"{praefix}{lfd:D4}";
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT COUNT(*) FROM dbo.EinkaufBestellungen
 WHERE firma_id = @firma_id AND BestellNr = @nr;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@nr", kandidat);
                int n = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                if (n == 0) return kandidat;
                lfd++;
            }
            // Reached only when all 999 candidates are already in use.
            throw new InvalidOperationException($"Der Bestellnummernkreis {praefix} ist erschöpft.");
        }

        /// <summary>
        /// Alle Einkaufspositionen zu einem Produkt, neueste zuerst — fuer die Preisvergleichs-Sicht.
        /// </summary>
        public async Task<List<ProduktEinkaufZeile>> GetEinkaeufeByProduktAsync(int produktId)
        {
            var list = new List<ProduktEinkaufZeile>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The join also matches firma_id, so a position is never paired with a header of
            // another company. Orders whose Status equals @storniert are left out. Rows are sorted
            // newest first by Bestelldatum, falling back to ErstelltAm where Bestelldatum is NULL.
            cmd.CommandText = @"
SELECT p.Id AS PositionId, p.BestellungId, p.Menge, p.GelieferteMenge, p.EkPreisNetto, p.MwstSatz,
       b.BestellNr, b.LieferantId, b.LieferantName, b.Bestelldatum, b.ErstelltAm, b.Notiz, b.BelegUrl, b.Status
FROM dbo.EinkaufBestellPositionen p
INNER JOIN dbo.EinkaufBestellungen b ON b.Id = p.BestellungId AND b.firma_id = p.firma_id
WHERE p.firma_id = @firma_id AND p.ProduktId = @pid AND b.Status <> @storniert
ORDER BY COALESCE(b.Bestelldatum, b.ErstelltAm) DESC, p.Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@pid", produktId);
            // The value compared against Status to exclude orders named storniert.
            cmd.Parameters.AddWithValue("@storniert", 4);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Datum uses the same fallback as the ORDER BY: Bestelldatum, else ErstelltAm,
                // else null. Text columns that are NULL become empty strings, while the numeric
                // columns are read without null checks.
                var row = new ProduktEinkaufZeile
                {
                    BestellungId = r.GetInt32(r.GetOrdinal("BestellungId")),
                    PositionId = r.GetInt32(r.GetOrdinal("PositionId")),
                    Menge = r.GetDecimal(r.GetOrdinal("Menge")),
                    GelieferteMenge = r.GetDecimal(r.GetOrdinal("GelieferteMenge")),
                    EkPreisNetto = r.GetDecimal(r.GetOrdinal("EkPreisNetto")),
                    MwstSatz = r.GetDecimal(r.GetOrdinal("MwstSatz")),
                    BestellNr = r.IsDBNull(r.GetOrdinal("BestellNr")) ? "" : r.GetString(r.GetOrdinal("BestellNr")),
                    LieferantId = r.GetInt32(r.GetOrdinal("LieferantId")),
                    LieferantName = r.IsDBNull(r.GetOrdinal("LieferantName")) ? "" : r.GetString(r.GetOrdinal("LieferantName")),
                    Datum = r.IsDBNull(r.GetOrdinal("Bestelldatum"))
                          ? (r.IsDBNull(r.GetOrdinal("ErstelltAm")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("ErstelltAm")))
                          : r.GetDateTime(r.GetOrdinal("Bestelldatum")),
                    Notiz = r.IsDBNull(r.GetOrdinal("Notiz")) ? "" : r.GetString(r.GetOrdinal("Notiz")),
                    BelegUrl = r.IsDBNull(r.GetOrdinal("BelegUrl")) ? "" : r.GetString(r.GetOrdinal("BelegUrl")),
                    Status = r.GetInt32(r.GetOrdinal("Status"))
                };
                list.Add(row);
            }
            return list;
        }
    }
}
