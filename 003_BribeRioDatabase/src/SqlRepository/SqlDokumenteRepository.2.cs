/*
 * Reads and writes business documents and their incoming payments in SQL Server, with every query
 * on the document and payment tables filtered by a company id. Each public method opens its own
 * connection from the factory, except the transactional variants, which run on a connection and
 * transaction the caller supplies. Whether the position snapshot columns exist is probed once and
 * cached in static fields, and SQL text that reads positions is built from that cache. Inserts,
 * updates and deletes of documents then refresh a statistics projection on a best-effort basis,
 * and payment changes are passed to an optional ledger mirror. The transactional path runs in this
 * order: open ErzeugeVerbindung, insert inside the transaction, commit, then call
 * SyncStatistikNachFinalisierungAsync and SpiegleZahlungNachCommitAsync.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Dokumente;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Statistik;
using BribeRio.SharedModels.Tax;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Repository over dbo.Dokumente and the payment table. Apart from the static snapshot-column
    /// cache, it keeps no per-call state. The company and user are fetched from the providers at
    /// the moment each method runs, so a company switch between calls takes effect at once.
    /// </summary>
    public class SqlDokumenteRepository : IDokumenteRepository
    {
        /// <summary>
        /// Called once per operation; each returned connection is opened and disposed inside the
        /// method that asked for it.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read again for every query rather than cached, so every filter uses the company that is
        /// current when the query runs.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Only GetCtx insists on a user; the pure read methods that use the firm provider directly
        /// work without one.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// Optional ledger mirror; every use is guarded by a null check, so passing none turns
        /// mirroring off.
        /// </summary>
        private readonly IZahlungsledgerSchreiber? _spiegel;
        /// <summary>
        /// Builds INSERT/UPDATE plans from a live connection; the instance is shared by all write
        /// methods of this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        // ============================================================
        // Schema-Cache fuer Snapshot-Spalten
        // ============================================================
        // Einmalig beim ersten Zugriff wird ermittelt, welche der beiden Snapshot-Spalten in dbo.Dokumente
        // tatsaechlich vorhanden sind; das Ergebnis wird fuer die Laufzeit der App gecacht.
        private static bool? _hasPositionenColumn;
        /// <summary>
        /// Because these fields are static, every repository instance shares them. Once set, they
        /// are never read from the database again, so a snapshot column added later is only seen
        /// after the process restarts.
        /// </summary>
        private static bool? _hasPositionenJsonColumn;

        /// <summary>
        /// Schwelle (Anzahl Belege der Firma), ab der die Dokumente der Firma in parallelen Id-Bereichen
        /// gelesen werden - darunter eine zusammenhängende Leserunde.
        /// </summary>
        public const int ParallelAb = 20_000;

        /// <summary>Anzahl parallel gelesener Id-Bereiche ab <see cref="ParallelAb"/> Belegen.</summary>
        private const int LeseTeile = 4;

        /// <summary>
        /// Tabelle der Zahlungseingänge (je Zeile mit firma_id und dokument_id).
        /// </summary>
        private const string TblZahlungen = "eingangbuch_Zahlungseingaenge";

        /// <summary>Anzahl Dokument-IDs je IN-Liste beim blockweisen Lesen.</summary>
        public const int IdBlockGroesse = 1_000;

        /// <summary>Ab so vielen eindeutigen Dokument-IDs lesen die Zahlungsmethoden einmal die ganze Firma und
        /// filtern beim Lesen gegen eine Menge, statt viele IN-Listen auszuführen.</summary>
        public const int FirmenweitAb = 5_000;

        /// <summary>
        /// Prüft einmalig (pro App-Lauf) via <c>INFORMATION_SCHEMA.COLUMNS</c>, welche der beiden
        /// Snapshot-Spalten tatsächlich vorhanden sind, und setzt damit den Cache fuer die folgenden
        /// Aufrufer von <see cref="BuildPositionenDataExpression"/> und <see cref="BuildPositionenNotNullFilter"/>.
        /// </summary>
        private async Task EnsureSnapshotColumnsKnownAsync(SqlConnection con)
        {
            // Both fields are always written together under the lock, so checking both is only a
            // guard; after the first successful probe no further INFORMATION_SCHEMA query runs.
            if (_hasPositionenColumn.HasValue && _hasPositionenJsonColumn.HasValue)
                return;
            using var cmd = con.CreateCommand();
            // MAX over a CASE yields 1 when any column row has that name. If the table does not
            // exist at all, no rows match, and MAX over an empty set returns NULL, which the
            // IsDBNull checks below turn into false.
            cmd.CommandText = """
                SELECT
                    MAX(CASE WHEN COLUMN_NAME = 'Positionen'     THEN 1 ELSE 0 END) AS HasPositionen,
                    MAX(CASE WHEN COLUMN_NAME = 'PositionenJson' THEN 1 ELSE 0 END) AS HasPositionenJson
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'Dokumente';
                """;
            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            bool hasPos = false, hasPosJson = false;
            // An aggregate without GROUP BY returns exactly one row, so this branch normally runs;
            // the false defaults only matter if no row arrives.
            if (await r.ReadAsync().ConfigureAwait(false))
            {
                hasPos = !r.IsDBNull(0) && r.GetInt32(0) == 1;
                hasPosJson = !r.IsDBNull(1) && r.GetInt32(1) == 1;
            }
            // The lock publishes both flags as a pair. Two first callers running at the same time
            // may each run the probe, but they write the same values.
            lock (_schemaLock)
            {
                _hasPositionenColumn = hasPos;
                _hasPositionenJsonColumn = hasPosJson;
            }
        }
        /// <summary>
        /// Baut die SQL-Expression, die Positionen aus den vorhandenen Spalten zusammensetzt
        /// (<c>Positionen</c> bevorzugt, <c>PositionenJson</c> als Ersatz, beide als <c>COALESCE</c>-Kette,
        /// sonst <c>CAST(NULL AS NVARCHAR(MAX))</c>). Der Cache wird beim ersten Aufruf via
        /// <see cref="EnsureSnapshotColumnsKnownAsync"/> gefuellt; nachfolgende Aufrufe greifen direkt darauf
        /// zu, ohne INFORMATION_SCHEMA zu fragen.
        /// </summary>
        private static string BuildPositionenDataExpression()
        {
            // Comparing with true treats a not-yet-filled cache (null) as "column absent", so
            // calling this before EnsureSnapshotColumnsKnownAsync yields the typed NULL
            // expression.
            bool has = _hasPositionenColumn == true, hasJson = _hasPositionenJsonColumn == true;
            // NULLIF over the trimmed value turns a blank Positionen into NULL, so COALESCE falls
            // through. Example: Positionen holding only spaces and PositionenJson holding a JSON
            // array gives the JSON array.
            if (has && hasJson) return "COALESCE(NULLIF(LTRIM(RTRIM(Positionen)), ''), PositionenJson)";
            if (has) return "Positionen";
            if (hasJson) return "PositionenJson";
            // A typed NULL keeps the result column as nvarchar, so readers still see a
            // string-typed column that is DBNull in every row.
            return "CAST(NULL AS NVARCHAR(MAX))";
        }

        /// <summary>
        /// Baut die SQL-Bedingung, die herausfiltert, welche Zeilen ueberhaupt einen Snapshot haben
        /// (Spalte nicht NULL). Wird in GetLetzteVerkaeufeFuerProduktAsync verwendet, damit Zeilen
        /// ohne Snapshot gar nicht erst geladen werden.
        /// </summary>
        private static string BuildPositionenNotNullFilter()
        {
            bool has = _hasPositionenColumn == true, hasJson = _hasPositionenJsonColumn == true;
            // With both columns present, a row counts as having a snapshot when either one is
            // filled. A Positionen holding only blanks still passes here, and the COALESCE
            // expression then falls back to PositionenJson.
            if (has && hasJson) return "(Positionen IS NOT NULL OR PositionenJson IS NOT NULL)";
            if (has) return "Positionen IS NOT NULL";
            if (hasJson) return "PositionenJson IS NOT NULL";
            return "1 = 0"; // keine der Spalten vorhanden - nichts ist nicht NULL
        }

        /// <summary>
        /// Static, like the cache fields it guards, so every instance serialises on the same
        /// object.
        /// </summary>
        private static readonly object _schemaLock = new();

        public SqlDokumenteRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider,
            IZahlungsledgerSchreiber? spiegel = null)
        {
            // The three providers are mandatory and checked here, so later calls can invoke them
            // without null checks.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
            // null zugelassen - ohne Spiegel wird nicht gespiegelt.
            _spiegel = spiegel;
        }

        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            // The company id is taken as returned, even zero; only the user id is validated.
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            // A null or empty Guid both count as "no user". Every write method calls this before
            // touching the database, so a missing login fails before any connection is opened.
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<List<Dokument>> GetKundenExportDokumenteAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);
            using var cmd = con.CreateCommand();
            // Raised from the default 30 seconds to 120 seconds, because this reads every document
            // of the company in one query.
            cmd.CommandTimeout = 120;
            // The fixed column list means only these properties come back filled; all others keep
            // their defaults after mapping.
            cmd.CommandText = """
                SELECT id,firma_id,KundeId,Nr,DokumentTyp,DokumentStatus,Datum,Netto,Brutto,Storniert,KorrekturRichtung,CorrectionMetadataJson FROM dbo.Dokumente WHERE firma_id = @firma_id ORDER BY id;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            var result = new List<Dokument>();
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                result.Add(SqlModelMapper.Map<Dokument>(reader));
            }
            return result;
        }

        public async Task<List<Dokument>> GetProduktExportVerkaeufeAsync()
        {
            var firmaId = _firmaIdProvider();
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);
            // Must run before BuildPositionenDataExpression below; otherwise the cache is still
            // empty and the export would get NULL positions for every row.
            await EnsureSnapshotColumnsKnownAsync(con);
            using var cmd = con.CreateCommand();
            cmd.CommandTimeout = 120;
            // Only the three invoice types are exported; their names are string literals here, not
            // enum descriptions as in GetLetzteVerkaeufeFuerProduktAsync.
            cmd.CommandText = $"""
                SELECT id,firma_id,Nr,Datum,DokumentTyp,DokumentStatus,Storniert,KundeId,KundeVorname,KundeNachname,
                {BuildPositionenDataExpression()} AS ExportPositionen
                FROM dbo.Dokumente WHERE firma_id = @firma_id
                AND DokumentTyp IN ('Rechnung', 'Abschlagsrechnung', 'Schlussrechnung') ORDER BY id;
                """;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            var result = new List<Dokument>();
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var dokument = SqlModelMapper.Map<Dokument>(reader);
                // The alias column is read by name; the as-cast yields null for DBNull, which the
                // blank check then maps to an empty list.
                var json = reader["ExportPositionen"] as string;
                // Blank snapshots become an empty list. A non-blank value that is not valid JSON
                // is not caught here, so the deserializer's exception ends the whole export.
                dokument.Positionen = string.IsNullOrWhiteSpace(json)
                    ? new List<DokumentPositionSnapshot>()
                    : JsonConvert.DeserializeObject<List<DokumentPositionSnapshot>>(json) ?? new List<DokumentPositionSnapshot>();
                result.Add(dokument);
            }
            return result;
        }

        public async Task<ObservableCollection<Dokument>> GetDokumenteAsync()
        {
            var firmaId = _firmaIdProvider();
            // Any exception from the joined read, whatever its cause, leads to exactly one retry
            // without the shipment join. An exception from the retry propagates to the caller.
            try
            {
                return await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: true);
            }
            catch (Exception)
            {
                // Fallback: ohne shipment-Join lesen (falls VersandCarrierCode nicht verfuegbar)
                return await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: false);
            }
        }

        /// <summary>Liest einzelne Belege anhand ihrer IDs - mit derselben Zuordnung wie
        /// <see cref="GetDokumenteAsync"/>, aber ohne die ganze Firma zu laden.</summary>
        /// <remarks>Die IDs werden blockweise gelesen (<see cref="IdBlockGroesse"/> je Abfrage), da SQL Server
        /// höchstens 2100 Parameter je Abfrage annimmt.</remarks>
        public async Task<List<Dokument>> GetDokumenteByIdsAsync(IReadOnlyCollection<int> ids)
        {
            var ergebnis = new List<Dokument>();
            // Null or empty input returns an empty list without opening a connection.
            if (ids == null || ids.Count == 0)
                return ergebnis;
            var firmaId = _firmaIdProvider();
            // Duplicates are removed by IdBloecke, and each block is a separate query. Result
            // order is therefore block by block, with Nr descending inside each block, not a
            // global order. IDs of another company or of missing rows simply produce no entry.
            foreach (var block in IdBloecke(ids))
            {
                ObservableCollection<Dokument> teil;
                try
                {
                    // The carrier-code fallback is decided per block, so one result can mix
                    // documents read with and without VersandCarrierCode.
                    teil = await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: true, nurIds: block).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    teil = await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: false, nurIds: block).ConfigureAwait(false);
                }
                ergebnis.AddRange(teil);
            }
            return ergebnis;
        }

        /// <summary>
        /// Liest die Dokumente der Firma. Ohne Id-Einschränkung und ab <see cref="ParallelAb"/> Belegen werden die
        /// Id-Bereiche aus <see cref="IdBereicheAsync"/> parallel gelesen und danach wie im sequentiellen Lauf
        /// nach Nr absteigend sortiert.
        /// </summary>
        private async Task<ObservableCollection<Dokument>> ReadDokumenteAsync(int firmaId, bool includeVersandCarrierCode, IReadOnlyList<int>? nurIds = null)
        {
            // An explicit ID list never uses the parallel path; only a full company read asks for
            // ranges.
            if (nurIds == null)
            {
                var bereiche = await IdBereicheAsync(firmaId).ConfigureAwait(false);
                // Below ParallelAb the range query returns no rows, so the count is 0 and the
                // sequential read runs. At least two ranges are needed before parallel reading is
                // worth it.
                if (bereiche.Count > 1)
                {
                    // Each range read opens its own connection, so up to LeseTeile connections to
                    // the database are in use at the same time.
                    var teile = await Task.WhenAll(bereiche.Select(bereich =>
                        LeseDokumenteAsync(firmaId, includeVersandCarrierCode, null, bereich))).ConfigureAwait(false);
                    // Pre-sizing the list to the summed counts avoids repeated growth when merging
                    // several large parts.
                    var alle = new List<Dokument>(teile.Sum(teil => teil.Count));
                    foreach (var teil in teile) alle.AddRange(teil);
                    // Die Bereiche werden unsortiert gelesen; hier wie im sequentiellen Lauf nach Nr absteigend sortieren
                    return new ObservableCollection<Dokument>(alle.OrderByDescending(d => d.Nr));
                }
            }
            // Sequential path: one query sorted by Nr DESC in SQL, or limited to the given IDs.
            return new ObservableCollection<Dokument>(await LeseDokumenteAsync(firmaId, includeVersandCarrierCode, nurIds).ConfigureAwait(false));
        }

        /// <summary>Teilt die IDs eindeutig in Blöcke zu je <see cref="IdBlockGroesse"/> auf.</summary>
        public static IEnumerable<List<int>> IdBloecke(IEnumerable<int> ids) =>
            ids.Distinct().Chunk(IdBlockGroesse).Select(b => b.ToList());

        /// <summary>
        /// Id-Bereiche für das parallele Lesen: erst ab <see cref="ParallelAb"/> Belegen der Firma, sonst leer.
        /// Die Bereiche entstehen mit <c>NTILE</c> über den Primärschlüssel.
        /// </summary>
        private async Task<List<(int Von, int Bis)>> IdBereicheAsync(int firmaId)
        {
            var bereiche = new List<(int Von, int Bis)>();
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);
            using var cmd = con.CreateCommand();
            // The IF has no ELSE, so under the threshold no result set is produced and the reader
            // yields no rows. NTILE(4) over the ordered IDs deals rows into four near-equal tiles,
            // with earlier tiles getting any extra row. Example: 20,001 rows give tiles of 5,001,
            // 5,000, 5,000 and 5,000, each reported as its MIN and MAX ID.
            cmd.CommandText = """
                IF (SELECT COUNT(*) FROM dbo.Dokumente WHERE firma_id = @firma_id) >= @ab
                    SELECT MIN(ID) AS von, MAX(ID) AS bis
                    FROM (SELECT ID, NTILE(@teile) OVER (ORDER BY ID) AS teil
                          FROM dbo.Dokumente WHERE firma_id = @firma_id) x
                    GROUP BY teil
                    ORDER BY teil;
                """;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@ab", ParallelAb);
            cmd.Parameters.AddWithValue("@teile", LeseTeile);
            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
                bereiche.Add((Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1))));
            return bereiche;
        }

        private async Task<List<Dokument>> LeseDokumenteAsync(
            int firmaId,
            bool includeVersandCarrierCode,
            IReadOnlyList<int>? nurIds,
            (int Von, int Bis)? bereich)
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            cmd.CommandTimeout = 120;

            // Einzelne Belege und Parallelbereiche schränken die Liste per Id ein; ein Bereich lässt die feste
            // Sortierung (Nr DESC) fallen - sortiert wird dann beim Zusammenführen.
            string nurIdsBedingung = "";
            // One parameter per ID (@id0, @id1, ...). With blocks of at most IdBlockGroesse plus
            // @firma_id, the count stays far below SQL Server's parameter limit.
            if (nurIds != null)
            {
                var namen = new string[nurIds.Count];
                for (int i = 0; i < nurIds.Count; i++)
                {
                    namen[i] = "@id" + i;
                    cmd.Parameters.AddWithValue(namen[i], nurIds[i]);
                }
                // An empty list becomes "1 = 0", because "IN ()" is not valid SQL. The {0}
                // placeholder is filled below with the table alias "d." or with nothing, depending
                // on which query text is used.
                nurIdsBedingung = namen.Length == 0 ? " AND 1 = 0" : " AND {0}ID IN (" + string.Join(",", namen) + ")";
            }
            string sortierung = "Nr DESC";
            // A range is appended to any ID condition. Its bounds come from this company's own
            // IDs, and firma_id is filtered as well, so other companies' rows lying between the
            // bounds are not read.
            if (bereich is { } b)
            {
                nurIdsBedingung += " AND {0}ID BETWEEN @von AND @bis";
                cmd.Parameters.AddWithValue("@von", b.Von);
                cmd.Parameters.AddWithValue("@bis", b.Bis);
                // A null sort leaves out the ORDER BY, since the merged parts are sorted in memory
                // afterwards.
                sortierung = null!;
            }

            // The derived table reduces each document's shipments to one carrier code. When a
            // document sits in shipments of several carriers, MAX returns the greatest code in
            // string order, so the row count of Dokumente is not multiplied by the join.
            cmd.CommandText = includeVersandCarrierCode
                ? $"""
                    SELECT d.*, vc.VersandCarrierCode
                    FROM dbo.Dokumente d
                    LEFT JOIN (
                        SELECT sd.dokument_id, MAX(c.Code) AS VersandCarrierCode
                        FROM dbo.[shipment_dokumente] sd
                        INNER JOIN dbo.[shipments] s ON s.id = sd.shipment_id
                        INNER JOIN dbo.[carrier]   c ON c.id = s.carrier_id
                        WHERE s.firma_id = @firma_id
                        GROUP BY sd.dokument_id
                    ) vc ON vc.dokument_id = d.ID
                    WHERE d.firma_id = @firma_id{string.Format(CultureInfo.InvariantCulture, nurIdsBedingung, "d.")}{(sortierung == null ? "" : $"\nORDER BY d.{sortierung}")};
                    """
                : $"""
                    SELECT *
                    FROM dbo.Dokumente
                    WHERE firma_id = @firma_id{string.Format(CultureInfo.InvariantCulture, nurIdsBedingung, "")}{(sortierung == null ? "" : $"\nORDER BY {sortierung}")};
                    """;

            // Added after the ID and range parameters; parameter order does not matter to
            // SqlClient because all parameters are named.
            cmd.Parameters.AddWithValue("@firma_id", firmaId);

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<Dokument>(r));
            }

            return list;
        }

        public async Task<Dokument> AddDokumentAsync(Dokument dokument)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));

            // Resolves the user before any database work, so a missing login throws before a
            // connection is opened.
            var ctx = GetCtx();
            dokument.User_Id = ctx.UserId;
            dokument.FirmaID = ctx.firma_id;
            // Both timestamps use local time and two separate DateTime.Now calls, so they can
            // differ by a few ticks.
            dokument.Aenderungsdatum = DateTime.Now;
            dokument.AngelegtAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan is derived from the live table, so the columns written follow the database
            // schema at run time.
            var plan = await _builder.BuildInsertAsync<Dokument>(con, "Dokumente");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dokument, ctx);

            // The scalar the plan's SQL returns is taken as the new ID; it is written back onto
            // the passed object, which is also the return value.
            var scalar = await cmd.ExecuteScalarAsync();
            dokument.ID = Convert.ToInt32(scalar);

            // Statistik-Positionen des neuen Dokuments nachziehen
            await SyncStatistikPositionAsync(dokument);

            return dokument;
        }


        /// <summary>Neue Verbindung für die gemeinsame Transaktion bei der Finalisierung.</summary>
        public SqlConnection ErzeugeVerbindung() => _connectionFactory();

        /// <summary>
        /// Fügt das Dokument innerhalb der übergebenen Transaktion auf der übergebenen Verbindung ein.
        /// </summary>
        public async Task<Dokument> AddDokumentInTransactionAsync(Dokument dokument, SqlConnection con, SqlTransaction tx)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));
            if (con == null) throw new ArgumentNullException(nameof(con));
            if (tx == null) throw new ArgumentNullException(nameof(tx));

            var ctx = GetCtx();
            dokument.User_Id = ctx.UserId;
            dokument.FirmaID = ctx.firma_id;
            dokument.Aenderungsdatum = DateTime.Now;
            dokument.AngelegtAm = DateTime.Now;

            // Der Insert-Plan kommt auf einer eigenen geöffneten Verbindung; der eigentliche INSERT läuft in der
            // Transaktion auf der übergebenen Verbindung.
            SqlAutoCommandBuilder.SqlInsertPlan<Dokument> plan;
            // The plan is built on a short-lived second connection so that the builder's own
            // database work stays off the transaction's connection. On that connection SqlClient
            // requires every command to carry the pending transaction.
            using (var planCon = _connectionFactory())
            {
                await planCon.OpenAsync();
                plan = await _builder.BuildInsertAsync<Dokument>(planCon, "Dokumente");
            }

            using var cmd = con.CreateCommand();
            // Without this assignment SqlClient would reject the command, because its connection
            // has a pending local transaction.
            cmd.Transaction = tx;
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dokument, ctx);

            var scalar = await cmd.ExecuteScalarAsync();
            // No statistics sync here: the row is not committed yet, and a later rollback would
            // leave statistics for a document that does not exist.
            dokument.ID = Convert.ToInt32(scalar);
            // Die Statistik-Positionen werden erst nach dem Commit über SyncStatistikNachFinalisierungAsync gezogen.
            return dokument;
        }

        /// <summary>
        /// Statistik-Positionen nach der Finalisierung (nach dem Commit, außerhalb der Transaktion) ziehen.
        /// </summary>
        public Task SyncStatistikNachFinalisierungAsync(Dokument dokument) => SyncStatistikPositionAsync(dokument);


        /// <summary>
        /// Legt einen Zahlungseingang auf der vorhandenen Verbindung und innerhalb der übergebenen Transaktion an.
        /// Gespiegelt wird erst nach dem Commit über SpiegleZahlungNachCommitAsync.
        /// </summary>
        public async Task<ZahlungseingangModel> AddZahlungseingangInTransactionAsync(ZahlungseingangModel zahlung, SqlConnection con, SqlTransaction tx)
        {
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));
            if (con == null) throw new ArgumentNullException(nameof(con));
            if (tx == null) throw new ArgumentNullException(nameof(tx));

            var ctx = GetCtx();
            zahlung.FirmaId = ctx.firma_id;
            zahlung.UserId = ctx.UserId;
            // Only a missing creation time (DateTime.MinValue or earlier) is filled in; a
            // timestamp the caller set is kept.
            if (zahlung.ErstelltAm <= DateTime.MinValue) zahlung.ErstelltAm = DateTime.Now;

            SqlAutoCommandBuilder.SqlInsertPlan<ZahlungseingangModel> plan;
            using (var planCon = _connectionFactory())
            {
                await planCon.OpenAsync();
                plan = await _builder.BuildInsertAsync<ZahlungseingangModel>(planCon, TblZahlungen);
            }

            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zahlung, ctx);
            var scalar = await cmd.ExecuteScalarAsync();
            // The id is set by name through the mapper, because the new key is written back
            // without a typed property access here.
            SqlModelMapper.TrySet(zahlung, "id", Convert.ToInt32(scalar));

            return zahlung;
        }

        /// <summary>Spiegelt eine angelegte Zahlung nach dem Commit in das Zahlungsledger.</summary>
        public async Task SpiegleZahlungNachCommitAsync(ZahlungseingangModel zahlung)
        {
            // With no mirror configured this is a no-op, so callers can call it unconditionally
            // after every commit.
            if (_spiegel != null)
                await _spiegel.SpiegleAnlageAsync(zahlung);
        }

        public async Task<bool> UpdateDokumentAsync(Dokument dokument)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));

            // The timestamp is written onto the object before GetCtx runs, so it stays changed
            // even when GetCtx then throws.
            dokument.Aenderungsdatum = DateTime.Now;
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The update is keyed on id and firma_id, so an ID belonging to another company
            // affects zero rows and returns false.
            var plan = await _builder.BuildUpdateAsync<Dokument>(con, "Dokumente", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, dokument, ctx, dokument.ID);

            var affected = await cmd.ExecuteNonQueryAsync();
            // Statistics are refreshed only when a row actually changed; an update of a foreign or
            // missing ID leaves them alone.
            if (affected > 0)
                await SyncStatistikPositionAsync(dokument);

            return affected > 0;
        }

        /// <summary>
        /// Aktualisiert den Beleg, nachdem geprüft wurde, dass Kalkulations- und Steuer-Snapshot gegenüber dem
        /// gespeicherten Stand unverändert sind, und liest ihn danach neu.
        /// </summary>
        public async Task<Dokument> UpdateDokument1Async(Dokument dokument)
        {
            // Both guards compare the stored document with the incoming one; a new document (ID 0)
            // or a null one skips them. When no stored row is found, the guards receive null as
            // the existing value.
            if (dokument != null && dokument.ID > 0)
            {
                var bestand = await GetDokumentByIdAsync(dokument.ID);
                CalculationSnapshotImmutabilityGuard.EnsureUnchanged(bestand?.CalculationSnapshot, dokument.CalculationSnapshot);
                DocumentTaxSnapshotImmutabilityGuard.EnsureUnchangedJson(bestand?.SteuerentscheidungSnapshotJson, dokument.SteuerentscheidungSnapshotJson);
            }

            // A null document reaches UpdateDokumentAsync and throws ArgumentNullException there.
            // When zero rows are affected, the unchanged input comes back.
            if (!await UpdateDokumentAsync(dokument))
                return dokument;

            // The re-read returns the database's view of the row after the update; if the row has
            // vanished in between, the input object is returned instead.
            return await GetDokumentByIdAsync(dokument.ID) ?? dokument;
        }

        public async Task<bool> DeleteDokumentAsync(Dokument dokument)
        {
            if (dokument == null) throw new ArgumentNullException(nameof(dokument));

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                DELETE FROM dbo.Dokumente
                WHERE Id = @id AND firma_id = @firma_id;
                """;
            cmd.Parameters.AddWithValue("@id", dokument.ID);
            // The statistics cleanup below reads the company provider again rather than reusing
            // this value.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var affected = await cmd.ExecuteNonQueryAsync();
            // Statistics rows are removed only when the document row was really deleted.
            if (affected > 0)
                await SyncStatistikPositionDeleteAsync(dokument.ID, _firmaIdProvider());

            return affected > 0;
        }

        /// <summary>
        /// Spiegelt die Dokument-Positionen in die Statistik-Tabelle (best effort).
        /// </summary>
        private async Task SyncStatistikPositionAsync(Dokument dokument)
        {
            // An ID of 0 or less means the document was never stored, so there is nothing to
            // project.
            if (dokument == null || dokument.ID <= 0) return;

            try
            {
                // The document's own company wins when set, which matters for objects written
                // under a company other than the current one.
                var firmaId = dokument.FirmaID > 0 ? dokument.FirmaID : _firmaIdProvider();
                // The projected rows replace whatever statistics the document had before, so
                // repeated syncs do not create duplicates.
                var zeilen = BribeRio.SharedModels.Statistik.StatistikPositionProjektion.Projiziere(dokument);
                var repo = new SqlStatistikPositionRepository(_connectionFactory);
                await repo.ReplaceForDokumentAsync(firmaId, dokument.ID, zeilen);
            }
            catch (Exception)
            {
                // Statistik-Sync ist best effort - ein Fehler darf das Speichern des Dokuments nicht kippen.
            }
        }

        private async Task SyncStatistikPositionDeleteAsync(int dokumentId, int firmaId)
        {
            // Cleanup of statistics by document ID; any exception is swallowed, exactly like the
            // sync above.
            if (dokumentId <= 0) return;
            try
            {
                var repo = new SqlStatistikPositionRepository(_connectionFactory);
                await repo.DeleteForDokumentAsync(firmaId, dokumentId);
            }
            catch (Exception)
            {
                // Best effort - die Statistik-Bereinigung darf die eigentliche Dokumentlöschung nicht kippen.
            }
        }


        public async Task<Dokument?> GetDokumentByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            // The company filter makes an ID of another company come back as null, the same as a
            // missing ID.
            cmd.CommandText = """
                SELECT TOP 1 *
                FROM dbo.Dokumente
                WHERE Id = @id AND firma_id = @firma_id;
                """;
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            if (await r.ReadAsync().ConfigureAwait(false))
                return SqlModelMapper.Map<Dokument>(r);

            return null;
        }

        /// <summary>
        /// Skalare Übersichtsdaten (Nr, Art, Datum, Kunde) je Beleg ohne die Positionsblöcke,
        /// in Blöcken zu je 500 IDs gelesen.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, DokumentKurzinfo>> GetDokumentKurzinfosByIdsAsync(IReadOnlyCollection<int> ids)
        {
            var result = new Dictionary<int, DokumentKurzinfo>();
            // Non-positive and duplicate IDs are removed first. Example: [0, 3, 3, -1, 8] becomes
            // [3, 8]; an empty result returns without opening a connection.
            var clean = (ids ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (clean.Count == 0) return result;

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            // Blocks of 500 IDs share one connection; each command and reader is disposed at the
            // end of its iteration, before the next block runs.
            foreach (var block in clean.Chunk(500))
            {
                using var cmd = con.CreateCommand();
                var parameterNamen = new List<string>();
                for (int i = 0; i < block.Length; i++)
                {
                    var p = "@id" + i;
                    parameterNamen.Add(p);
                    cmd.Parameters.AddWithValue(p, block[i]);
                }
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.CommandText = $"""
                    SELECT Id, Nr, DokumentTyp, KundeId, Datum FROM dbo.Dokumente WHERE firma_id = @firma_id AND Id IN ({string.Join(",", parameterNamen)});
                    """;

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    // IDs not found are simply absent from the result. NULL columns map to 0, an
                    // empty string, or default(DateTime).
                    var id = r["Id"] is DBNull ? 0 : Convert.ToInt32(r["Id"]);
                    if (id <= 0) continue;
                    result[id] = new DokumentKurzinfo
                    {
                        Id = id,
                        Nr = r["Nr"] is DBNull ? 0 : Convert.ToInt32(r["Nr"]),
                        DokumentTyp = r["DokumentTyp"] is DBNull ? "" : (Convert.ToString(r["DokumentTyp"]) ?? ""),
                        KundeId = r["KundeId"] is DBNull ? 0 : Convert.ToInt32(r["KundeId"]),
                        Datum = r["Datum"] is DBNull ? default : Convert.ToDateTime(r["Datum"]),
                    };
                }
            }
            return result;
        }
        public async Task<Dokument?> GetLastDokumentNr(DokumentArt dokumentArt, int? maxNrExklusiv = null)
        {
            // The stored DokumentTyp is the enum's description text, so the lookup depends on
            // those descriptions matching the stored values.
            var typ = dokumentArt.GetDescription();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT TOP 1 *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND DokumentTyp = @typ
                  AND (@max_nr IS NULL OR Nr < @max_nr)
                ORDER BY Nr DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@typ", typ);
            cmd.Parameters.AddWithValue("@max_nr", (object?)maxNrExklusiv ?? DBNull.Value);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Dokument>(r);

            return null;
        }

        public async Task<bool> DokumentExistsAlready(DokumentArt dokumentArt, int dokumentNr)
        {
            var typ = dokumentArt.GetDescription();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT TOP 1 1
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND DokumentTyp = @typ
                  AND Nr = @nr;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@typ", typ);
            cmd.Parameters.AddWithValue("@nr", dokumentNr);

            var scalar = await cmd.ExecuteScalarAsync();
            // SELECT TOP 1 1 yields the scalar 1 when a row matches and null when none does, so a
            // null check alone decides the result.
            return scalar != null;
        }

        /// <summary>Duplikat-Prüfung: bis zu 5 passende Belege.</summary>
        public async Task<List<Dokument>> FindSimilarDokumenteAsync(int kundeId, string dokumentTyp, DateTime dokumentDatum, decimal brutto, int excludeDokumentId = 0)
        {
            var list = new List<Dokument>();
            // A missing customer or type returns an empty list without any query.
            if (kundeId <= 0 || string.IsNullOrWhiteSpace(dokumentTyp)) return list;

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            // The date is compared by calendar day, and Brutto within the tolerance. Example:
            // brutto 100.00 with a tolerance of 0.02 matches stored values from 99.98 to 100.02.
            // Cancelled rows and the excluded ID are left out, and the newest five win.
            cmd.CommandText = """
                SELECT TOP 5 Id, Nr, Datum, Brutto, DokumentTyp, KundeId, Storniert, KundeVorname, KundeNachname, Titel
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND KundeId = @kundeId
                  AND DokumentTyp = @typ
                  AND CAST(Datum AS DATE) = CAST(@datum AS DATE)
                  AND ABS(CAST(Brutto AS DECIMAL(18, 4)) - @brutto) <= @tol
                  AND ISNULL(Storniert, 0) = 0
                  AND (@excludeId <= 0 OR Id <> @excludeId)
                ORDER BY Id DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kundeId", kundeId);
            cmd.Parameters.AddWithValue("@typ", dokumentTyp.Trim());
            // Typed as Date, so the time part of dokumentDatum cannot affect the day comparison.
            cmd.Parameters.Add("@datum", SqlDbType.Date).Value = dokumentDatum.Date;
            cmd.Parameters.AddWithValue("@brutto", brutto);
            cmd.Parameters.AddWithValue("@tol", 0.02m);
            // A value of 0 or less turns the exclusion off through the "@excludeId <= 0" branch.
            cmd.Parameters.AddWithValue("@excludeId", excludeDokumentId);

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<Dokument>(r));
            }

            return list;
        }
        public async Task<IEnumerable<Dokument>> GetDokumenteIdAndAendrungsdatumAsync()
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT Id, Aenderungsdatum
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                var d = new Dokument
                {
                    ID = r.GetInt32(0),
                    Aenderungsdatum = r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1),
                };
                list.Add(d);
            }

            return list;
        }
        public async Task<int> GetDokumentenCountAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT COUNT(*)
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            var scalar = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(scalar);
        }
        public async Task<List<Dokument>> GetPagedDokumentenAsync(int page, int pageSize)
        {
            // Out-of-range input is corrected, not rejected. Example: page 3 with pageSize 50
            // gives offset 100, so rows 101 to 150 in Nr DESC order are returned.
            if (page < 1) page = 1;
            if (pageSize <= 0) pageSize = 50;
            var offset = (page - 1) * pageSize;

            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT Id, Nr, Datum, AngelegtAm, Versandkosten, Rabatt, Netto, Ust, Brutto, Titel
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                ORDER BY Nr DESC
                OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@offset", offset);
            cmd.Parameters.AddWithValue("@limit", pageSize);

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<Dokument>(r));
            }

            return list;
        }
        public async Task<List<Dokument>> GetDokumenteBezahltImZeitraumAsync(DateTime von, DateTime bis)
        {
            var bezahlte = new List<Dokument>();
            using var con2 = _connectionFactory();
            await con2.OpenAsync().ConfigureAwait(false);

            using var cmd2 = con2.CreateCommand();
            // Both bounds are inclusive and compared exactly as given; bis is not widened to the
            // end of its day as GetLetzteVerkaeufeFuerProduktAsync does.
            cmd2.CommandText = """
                SELECT *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND Bezahlt = 1
                  AND ZahlungseingangDatum >= @von AND ZahlungseingangDatum <= @bis
                ORDER BY ZahlungseingangDatum;
                """;
            cmd2.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd2.Parameters.AddWithValue("@von", von);
            cmd2.Parameters.AddWithValue("@bis", bis);

            using var r2 = await cmd2.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r2.ReadAsync().ConfigureAwait(false))
            {
                bezahlte.Add(SqlModelMapper.Map<Dokument>(r2));
            }

            return bezahlte;
        }
        public async Task<List<Dokument>> GetDokumenteByDatumRangeAsync(DateTime von, DateTime bis)
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND Datum >= @von AND Datum <= @bis
                ORDER BY Datum;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von);
            cmd.Parameters.AddWithValue("@bis", bis);

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<Dokument>(r));
            }

            return list;
        }

        public async Task<List<Dokument>> GetDokumenteByKundeIdAsync(int kundeId)
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND KundeId = @kundeId
                ORDER BY Datum;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kundeId", kundeId);

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<Dokument>(r));
            }

            return list;
        }

        public async Task<List<Dokument>> GetDokumenteByProduktAsync(int produktId, string artikelNr)
        {
            var list = new List<Dokument>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            // Only PositionenJson is searched here, never the Positionen column. Either condition
            // is enough; a branch whose input is 0 or empty is disabled by its guard.
            cmd.CommandText = """
                SELECT *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND (
                        (@pid > 0 AND PositionenJson LIKE @pidPattern)
                     OR (@artNr <> '' AND PositionenJson LIKE @artPattern)
                      )
                ORDER BY Datum;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@pid", produktId);
            // The character class requires a non-digit after the number. Example: produktId 12
            // matches "ProduktID":12, but not "ProduktID":123. The pattern assumes JSON written
            // with no space after the colon.
            cmd.Parameters.AddWithValue("@pidPattern", $"%\"ProduktID\":{produktId}[^0-9]%");
            // A null artikelNr becomes an empty string, which disables the article-number branch.
            // With produktId 0 as well, no row can match.
            cmd.Parameters.AddWithValue("@artNr", artikelNr ?? "");
            cmd.Parameters.AddWithValue("@artPattern", $"%\"ArtikelNr\":\"{artikelNr}\"%");

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<Dokument>(r));
            }

            return list;
        }

        public async Task<Dokument?> GetRechnungByNrAsync(int nr)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Either DokumentTyp or Titel must be "Rechnung", and neither may be
            // "Rechnungskorrektur". When several rows share the Nr, the highest Id wins.
            cmd.CommandText = """
                SELECT TOP 1 *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND Nr = @nr
                  AND (DokumentTyp = @typ OR Titel = @typ)
                  AND ISNULL(DokumentTyp, '') <> @korrekturTyp
                  AND ISNULL(Titel, '') <> @korrekturTyp
                ORDER BY Id DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@nr", nr);
            cmd.Parameters.AddWithValue("@typ", "Rechnung");
            cmd.Parameters.AddWithValue("@korrekturTyp", "Rechnungskorrektur");

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Dokument>(r);

            return null;
        }

        public async Task<Dokument?> GetRechnungZuBestellungAsync(int ebayBestellungId, string? bestellNr)
        {
            // The order number is trimmed; with neither a positive eBay id nor a number, no query
            // is run.
            var nummer = (bestellNr ?? "").Trim();
            if (ebayBestellungId <= 0 && nummer.Length == 0)
                return null;

            // Alle Kandidaten zur Bestellung sammeln; die Auswahl des Rechnungsbelegs trifft
            // RechnungZurBestellung im Modell.
            var kandidaten = new List<Dokument>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Stored order numbers are trimmed in SQL before comparing, so surrounding blanks on
            // either side do not prevent a match.
            cmd.CommandText = """
                SELECT *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND ((@ebay > 0 AND EbayOrderID = @ebay)
                       OR (@nummer <> N'' AND LTRIM(RTRIM(ISNULL(OrderNumber, N''))) = @nummer));
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@ebay", ebayBestellungId);
            cmd.Parameters.AddWithValue("@nummer", nummer);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                kandidaten.Add(SqlModelMapper.Map<Dokument>(r));

            // All matching rows are collected unsorted, and the choice between them is left to
            // RechnungZurBestellung.Waehle.
            return RechnungZurBestellung.Waehle(kandidaten, ebayBestellungId, nummer);
        }

        public async Task<Dokument?> FindByNrAsync(int firma_id, int nr)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT TOP 1 *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id AND Nr = @nr
                ORDER BY Id DESC;
                """;
            // Uses the passed company id, not the provider, so the caller chooses the scope. Nr is
            // not unique across document types, so the newest Id wins.
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@nr", nr);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Dokument>(r);

            return null;
        }

        public async Task<Dokument?> FindByIdAsync(int firma_id, int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT TOP 1 *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id AND Id = @id;
                """;
            // Scoped by the explicit company id argument rather than the current company.
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@id", id);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Dokument>(r);

            return null;
        }

        public async Task<Dokument?> FindByExterneRechnungsNrAsync(int firma_id, string externeRechnungsNr)
        {
            if (string.IsNullOrWhiteSpace(externeRechnungsNr))
                return null;

            // Only the argument is trimmed; the stored value is compared as stored.
            externeRechnungsNr = externeRechnungsNr.Trim();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT TOP 1 *
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id AND ExterneRechnungsNr = @ext
                ORDER BY Id DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@ext", externeRechnungsNr);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Dokument>(r);

            return null;
        }

        public Task UpdateEmailAbgeschicktAsync(int iD, bool status)
            => Task.Run(async () =>
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = """
                    UPDATE dbo.Dokumente
                    SET EmailAbgeschickt = @status,
                        Aenderungsdatum = CURRENT_TIMESTAMP
                    WHERE Id = @id AND firma_id = @firma_id;
                    """;
                cmd.Parameters.AddWithValue("@id", iD);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@status", status);

                await cmd.ExecuteNonQueryAsync();
            });

        /// <summary>
        /// Liest die Dokumentenpositionen eines Belegs aus dem Snapshot (Spalte <c>Positionen</c> bevorzugt,
        /// <c>PositionenJson</c> als Ersatz). Fehlt der Snapshot oder ist er nicht lesbar, kommt eine leere Liste.
        /// </summary>
        public async Task<List<DokumentPositionSnapshot>> GetDokumentPositionenByDokumentIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            // Fills the column cache first, so the expression below reflects the real schema.
            await EnsureSnapshotColumnsKnownAsync(con).ConfigureAwait(false);
            var expr = BuildPositionenDataExpression();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT TOP 1 {expr} AS PositionenData
                FROM dbo.Dokumente
                WHERE Id = @id AND firma_id = @firma_id;
                """;
            // Typed Int parameters, instead of AddWithValue, fix the SQL type explicitly.
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();

            var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // No matching row gives null; a row whose snapshot is NULL gives DBNull. Both return
            // an empty list.
            if (scalar is null || scalar is DBNull) return new List<DokumentPositionSnapshot>();
            var json = Convert.ToString(scalar);
            if (string.IsNullOrWhiteSpace(json)) return new List<DokumentPositionSnapshot>();
            // The parameterless catch also turns malformed JSON into an empty list, so callers
            // cannot tell a broken snapshot from an empty one.
            try
            {
                return JsonConvert.DeserializeObject<List<DokumentPositionSnapshot>>(json)
                       ?? new List<DokumentPositionSnapshot>();
            }
            catch
            {
                return new List<DokumentPositionSnapshot>();
            }
        }

        /// <summary>
        /// Letzte Verkäufe eines Produkts (nach Produkt-ID oder Artikelnummer) im Zeitraum, aus den Positions-Snapshots
        /// der Belege gelesen - neueste zuerst, höchstens <paramref name="max"/> Einträge.
        /// </summary>
        public async Task<List<ProductPriceHistoryPointDto>> GetLetzteVerkaeufeFuerProduktAsync(int produktId, string artikelNr, DateTime von, DateTime bis, int max)
        {
            var result = new List<ProductPriceHistoryPointDto>();
            // A blank article number counts as absent; with no positive product id either, the
            // method returns without a query.
            var artikelNrTrim = artikelNr?.Trim();
            bool hasArtikelNr = !string.IsNullOrWhiteSpace(artikelNrTrim);
            if (produktId <= 0 && !hasArtikelNr) return result;
            // A non-positive max falls back to 12 entries.
            if (max <= 0) max = 12;

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            await EnsureSnapshotColumnsKnownAsync(con).ConfigureAwait(false);
            var expr = BuildPositionenDataExpression();
            // Rows without any snapshot are excluded in SQL; with neither column present, "1 = 0"
            // makes the query return nothing.
            var filter = BuildPositionenNotNullFilter();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT Id, Nr, Datum, DokumentTyp, Storniert, KundeId, KundeVorname, KundeNachname,
                       {expr} AS PositionenData
                FROM dbo.Dokumente
                WHERE firma_id = @firma_id
                  AND Datum BETWEEN @von AND @bis
                  AND DokumentTyp IN (@t1, @t2, @t3, @t4)
                  AND {filter}
                ORDER BY Datum DESC, Id DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von.Date);
            // Widens bis to the last tick of its day. Example: bis at 14:30 becomes
            // 23:59:59.9999999 of the same date, so documents from later that day are included;
            // von is cut to midnight.
            cmd.Parameters.AddWithValue("@bis", bis.Date.AddDays(1).AddTicks(-1));
            // Sales are read from invoices, cash receipts, invoice corrections and credit notes,
            // matched by their enum descriptions.
            cmd.Parameters.AddWithValue("@t1", DokumentArt.Rechnung.GetDescription());
            cmd.Parameters.AddWithValue("@t2", DokumentArt.Kassenbeleg.GetDescription());
            cmd.Parameters.AddWithValue("@t3", DokumentArt.Rechnungskorrektur.GetDescription());
            cmd.Parameters.AddWithValue("@t4", DokumentArt.Gutschrift.GetDescription());

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                // The ordinals follow the SELECT column order, so any change to that list has to
                // be mirrored here.
                var dokumentId = r.GetInt32(0);
                var nr = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                var datum = r.IsDBNull(2) ? DateTime.MinValue : r.GetDateTime(2);
                var typ = r.IsDBNull(3) ? string.Empty : r.GetString(3);
                var storniert = !r.IsDBNull(4) && r.GetBoolean(4);
                var kundeId = r.IsDBNull(5) ? 0 : r.GetInt32(5);
                var vorname = r.IsDBNull(6) ? string.Empty : r.GetString(6);
                var nachname = r.IsDBNull(7) ? string.Empty : r.GetString(7);
                var json = r.IsDBNull(8) ? null : r.GetString(8);
                // Skips rows where COALESCE still produced nothing usable.
                if (string.IsNullOrWhiteSpace(json)) continue;

                var kundeName = (vorname + " " + nachname).Trim();
                List<DokumentPositionSnapshot>? positionen;
                try
                {
                    // A snapshot that fails to deserialize skips only this document, not the whole
                    // query.
                    positionen = JsonConvert.DeserializeObject<List<DokumentPositionSnapshot>>(json);
                }
                catch
                {
                    continue;
                }
                if (positionen == null) continue;

                // Cancelled documents, corrections and credit notes are flagged so callers can
                // treat them apart from plain sales; they are not filtered out.
                bool istKorrekturOderStorno = storniert
                    || string.Equals(typ, DokumentArt.Rechnungskorrektur.GetDescription(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(typ, DokumentArt.Gutschrift.GetDescription(), StringComparison.OrdinalIgnoreCase);

                foreach (var p in positionen)
                {
                    // A position matches by product id or by its trimmed article number, compared
                    // case-insensitively. Either one is enough.
                    bool passtId = produktId > 0 && p.ProduktID == produktId;
                    bool passtNr = hasArtikelNr && !string.IsNullOrWhiteSpace(p.ArtikelNr)
                        && string.Equals(p.ArtikelNr.Trim(), artikelNrTrim, StringComparison.OrdinalIgnoreCase);
                    if (!passtId && !passtNr) continue;

                    // One entry per matching position, so a document listing the product twice
                    // yields two entries.
                    result.Add(new ProductPriceHistoryPointDto
                    {
                        Datum = datum,
                        DokumentNr = nr > 0 ? nr.ToString() : string.Empty,
                        DokumentId = dokumentId,
                        EinzelpreisNetto = p.EinzelpreisNetto,
                        EinzelpreisBrutto = p.EinzelpreisBrutto,
                        Menge = p.Anzahl,
                        RabattProzent = p.RabattProzent,
                        ZeileNetto = Math.Round(p.EinzelpreisNetto * p.Anzahl, 2),
                        EkNettoSnapshot = p.EinkaufspreisNettoSnapshot,
                        DokumentArt = typ ?? string.Empty,
                        Quelle = "Dokumente.PositionenJson",
                        KundeId = kundeId,
                        KundeName = kundeName,
                        IstKorrekturOderStorno = istKorrekturOderStorno,
                    });
                }

                // Reading stops once four times max entries exist, checked only after a whole
                // document. Example: with max 12, reading stops at 48 or more entries.
                if (result.Count >= max * 4)
                    break;
            }

            // Sorts again in memory because positions collected from several documents must be
            // trimmed to max in date-then-ID order.
            return result
                .OrderByDescending(x => x.Datum)
                .ThenByDescending(x => x.DokumentId)
                .Take(max)
                .ToList();
        }

        public async Task<ZahlungseingangModel> AddDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

            var ctx = GetCtx();
            zahlung.FirmaId = ctx.firma_id;
            zahlung.UserId = ctx.UserId;
            // Fills the creation time only when it is unset, as in the transactional variant.
            if (zahlung.ErstelltAm <= DateTime.MinValue) zahlung.ErstelltAm = DateTime.Now;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The payment table's insert plan also comes from the live schema.
            var plan = await _builder.BuildInsertAsync<ZahlungseingangModel>(con, TblZahlungen);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zahlung, ctx);
            var scalar = await cmd.ExecuteScalarAsync();
            // The new key is set by name on the payment object, which is returned.
            SqlModelMapper.TrySet(zahlung, "id", Convert.ToInt32(scalar));

            // Unlike the transactional path, the mirror runs right after the insert, because this
            // insert commits on its own.
            if (_spiegel != null)
                await _spiegel.SpiegleAnlageAsync(zahlung);

            return zahlung;
        }

        public async Task<ZahlungseingangModel> UpdateDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

            var ctx = GetCtx();
            // The company is enforced, but the stored UserId is left as the caller passed it,
            // unlike on insert.
            zahlung.FirmaId = ctx.firma_id;

            // Reads the key by name; a missing or zero id throws before any connection is opened.
            var id = Convert.ToInt32(SqlModelMapper.GetValue(zahlung, "id") ?? 0);
            if (id <= 0) throw new InvalidOperationException("Zahlungseingang hat keine gültige Id.");

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildUpdateAsync<ZahlungseingangModel>(con, TblZahlungen, "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, zahlung, ctx, id);
            // The affected row count is not checked, so the mirror below runs even when no row
            // matched the id and company.
            await cmd.ExecuteNonQueryAsync();

            if (_spiegel != null)
                await _spiegel.SpiegleAenderungAsync(zahlung);

            return zahlung;
        }

        public async Task DeleteDokumentZahlungseingangAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only the constant table name is interpolated; the id and company go through
            // parameters.
            cmd.CommandText = $"DELETE FROM dbo.[{TblZahlungen}] WHERE id=@id AND firma_id=@firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            var affected = await cmd.ExecuteNonQueryAsync();

            // The mirror only sees deletions that actually removed a row.
            if (_spiegel != null && affected > 0)
                await _spiegel.SpiegleLoeschungAsync(id);
        }

        public async Task<ObservableCollection<ZahlungseingangModel>> GetDokumentZahlungseingaengeByDokumentIdAsync(int dokumentId)
        {
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            // ErfasstVon is the trimmed full name. When that is empty it falls back to the user
            // name, and when the user name is also empty it is NULL. Example: both name parts NULL
            // give ' ', which is trimmed to '' and so falls back to Benutzername.
            cmd.CommandText = $"""
                SELECT z.*,
                       COALESCE(
                           NULLIF(LTRIM(RTRIM(CONCAT(ISNULL(fb.Vorname, N''), N' ', ISNULL(fb.Nachname, N'')))), N''),
                           NULLIF(fb.Benutzername, N'')
                       ) AS ErfasstVon
                FROM dbo.[{TblZahlungen}] z
                LEFT JOIN dbo.[Firmen_Benutzer] fb
                    ON fb.user_id = z.userId
                   AND fb.firma_id = z.firma_id
                WHERE z.dokument_id=@id
                  AND z.firma_id=@firma_id
                ORDER BY zahlungsdatum ASC;
                """;
            cmd.Parameters.AddWithValue("@id", dokumentId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));
            }

            return new ObservableCollection<ZahlungseingangModel>(list);
        }

        public async Task<List<ZahlungseingangModel>> GetZahlungseingaengeByKundeIdAsync(int kundeId)
        {
            // Needs a logged-in user only for GetCtx; the company for the filter also comes from
            // the context.
            var ctx = GetCtx();
            var list = new List<ZahlungseingangModel>();

            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT z.* FROM dbo.[{TblZahlungen}] z
                INNER JOIN dbo.[Dokumente] d ON d.id = z.dokument_id AND d.firma_id = z.firma_id
                WHERE z.firma_id = @firma_id AND d.KundeId = @kundeId
                ORDER BY z.zahlungsdatum DESC;
                """;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@kundeId", kundeId);

            using var r2 = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r2.ReadAsync().ConfigureAwait(false))
            {
                list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r2));
            }

            return list;
        }

        public async Task<ZahlungseingangModel?> GetZahlungseingangByExternalReferenceKeyAsync(string externalReferenceKey)
        {
            if (string.IsNullOrWhiteSpace(externalReferenceKey))
                return null;

            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT TOP 1 z.*
                FROM dbo.[{TblZahlungen}] z
                WHERE z.firma_id=@firma
                  AND z.external_reference_key=@key;
                """;
            cmd.Parameters.AddWithValue("@firma", ctx.firma_id);
            // The key is compared as passed, without trimming; blank keys returned null above.
            cmd.Parameters.AddWithValue("@key", externalReferenceKey);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<ZahlungseingangModel>(r);

            return null;
        }

        /// <summary>Legt je ID einen Parameter @id0, @id1, ... an und liefert die kommagetrennte Namensliste.</summary>
        private static string BaueIdParameter(SqlCommand cmd, List<int> ids)
        {
            // Names are @id0, @id1, ... in list order, built with invariant culture so the digits
            // never vary by locale.
            var namen = new List<string>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                var name = "@id" + i.ToString(CultureInfo.InvariantCulture);
                cmd.Parameters.AddWithValue(name, ids[i]);
                namen.Add(name);
            }
            return string.Join(",", namen);
        }

        /// <summary>
        /// Summen der Zahlungseingaenge je Dokument.
        /// </summary>
        public async Task<Dictionary<int, decimal>> GetZahlungseingaengeSummenAsync(List<int> dokumentIds)
        {
            var result = new Dictionary<int, decimal>();
            if (dokumentIds == null || dokumentIds.Count == 0)
            {
                return result;
            }

            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            // Rows come back per dokument_id; the callback stores each group's sum. IDs with no
            // payments are absent from the dictionary rather than mapped to 0.
            await LeseSummenJeBelegAsync(con, ctx.firma_id, dokumentIds, "SUM(betrag) AS summe",
                r =>
                {
                    int did = r.GetInt32(r.GetOrdinal("dokument_id"));
                    decimal summe = r.GetDecimal(r.GetOrdinal("summe"));
                    result[did] = summe;
                });
            return result;
        }

        /// <summary>
        /// Summen der Zahlungseingaenge je Beleg, getrennt in Bezahlung und Rechnungskorrektur
        /// (Korrekturbuchungen tragen einen negativen Betrag).
        /// </summary>
        public async Task<Dictionary<int, ZahlungseingangAufteilung>> GetZahlungseingaengeAufteilungAsync(List<int> dokumentIds)
        {
            var result = new Dictionary<int, ZahlungseingangAufteilung>();
            if (dokumentIds == null || dokumentIds.Count == 0)
            {
                return result;
            }

            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            // Correction bookings carry negative amounts, so negating them yields a positive
            // correction sum. Example: payments of 100 and 30 plus a correction of -20 give
            // bezahlt 130 and korrektur 20.
            await LeseSummenJeBelegAsync(con, ctx.firma_id, dokumentIds, @"
       SUM(CASE WHEN zahlungsart = N'Rechnungskorrektur' THEN 0           ELSE betrag END) AS bezahlt,
       SUM(CASE WHEN zahlungsart = N'Rechnungskorrektur' THEN -betrag    ELSE 0      END) AS korrektur",
                r =>
                {
                    int did = r.GetInt32(r.GetOrdinal("dokument_id"));
                    // The null checks keep the conversion from failing if a sum arrives as NULL.
                    decimal bezahlt = r.IsDBNull(r.GetOrdinal("bezahlt")) ? 0m : r.GetDecimal(r.GetOrdinal("bezahlt"));
                    decimal korrektur = r.IsDBNull(r.GetOrdinal("korrektur")) ? 0m : r.GetDecimal(r.GetOrdinal("korrektur"));
                    result[did] = new ZahlungseingangAufteilung(bezahlt, korrektur);
                });
            return result;
        }

        /// <summary>
        /// Liest je Beleg die gruppierten Summenspalten der Zahlungstabelle. Kleine Mengen werden blockweise per
        /// IN-Filter gelesen; ab <see cref="FirmenweitAb"/> IDs wird die ganze Firma einmal gelesen und gegen die
        /// gefragten IDs gefiltert.
        /// </summary>
        private static async Task LeseSummenJeBelegAsync(SqlConnection con, int firmaId, List<int> dokumentIds, string summenSpalten, Action<SqlDataReader> zeile)
        {
            // Duplicates are removed once here, so the threshold check below counts distinct IDs.
            var ids = dokumentIds.Distinct().ToList();

            // Example: 5,000 or more distinct IDs run one grouped query over the whole company;
            // 2,500 IDs run three IN queries of 1,000, 1,000 and 500.
            if (ids.Count >= FirmenweitAb)
            {
                var gefragt = new HashSet<int>(ids);
                using var alle = con.CreateCommand();
                alle.CommandText = $"""

                    SELECT dokument_id, {summenSpalten}
                    FROM dbo.[{TblZahlungen}]
                    WHERE firma_id = @firma_id AND dokument_id IS NOT NULL
                    GROUP BY dokument_id;
                    """;
                alle.Parameters.AddWithValue("@firma_id", firmaId);
                using var r = await alle.ExecuteReaderAsync().ConfigureAwait(false);
                // The ordinal is looked up once before the loop, not on every row.
                int spalte = r.GetOrdinal("dokument_id");
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    // Only groups for requested IDs reach the callback; all other company rows are
                    // read and dropped.
                    if (gefragt.Contains(r.GetInt32(spalte)))
                    {
                        zeile(r);
                    }
                }
                return;
            }

            // Every block reuses the same @id parameter names, but each block has its own command,
            // so they do not collide.
            foreach (var block in IdBloecke(ids))
            {
                using var alle = con.CreateCommand();
                var namen = BaueIdParameter(alle, block);
                alle.CommandText = $"""

                    SELECT dokument_id, {summenSpalten}
                    FROM dbo.[{TblZahlungen}]
                    WHERE firma_id = @firma_id AND dokument_id IN ({namen})
                    GROUP BY dokument_id;
                    """;
                alle.Parameters.AddWithValue("@firma_id", firmaId);
                using var r = await alle.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    zeile(r);
                }
            }
        }

        /// <summary>
        /// Alle Zahlungseingaenge je Beleg, nach Zahlungsdatum sortiert. Kleine Mengen werden blockweise per
        /// IN-Filter gelesen; ab <see cref="FirmenweitAb"/> IDs wird die ganze Firma einmal gelesen und gefiltert.
        /// </summary>
        public async Task<Dictionary<int, List<ZahlungseingangModel>>> GetZahlungseingaengeZuDokumentenAsync(List<int> dokumentIds)
        {
            var result = new Dictionary<int, List<ZahlungseingangModel>>();
            if (dokumentIds == null || dokumentIds.Count == 0)
            {
                return result;
            }

            // eindeutig, ohne IDs <= 0
            var ids = dokumentIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return result;
            }

            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);

            // Same threshold as for the sums: many IDs are served by one company-wide query
            // filtered in memory.
            if (ids.Count >= FirmenweitAb)
            {
                // Firmenweit lesen und gegen die gefragten IDs filtern.
                var gefragt = new HashSet<int>(ids);
                using var alle = con.CreateCommand();
                alle.CommandText = $"""

                    SELECT z.*
                    FROM dbo.[{TblZahlungen}] z
                    WHERE z.firma_id = @firma_id AND z.dokument_id IS NOT NULL
                    ORDER BY z.dokument_id, z.zahlungsdatum, z.id;
                    """;
                alle.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var ra = await alle.ExecuteReaderAsync().ConfigureAwait(false);
                int spalte = ra.GetOrdinal("dokument_id");
                while (await ra.ReadAsync().ConfigureAwait(false))
                {
                    // Besides the IS NOT NULL in SQL, rows are checked against the requested set;
                    // Convert accepts any integer column type.
                    if (ra.IsDBNull(spalte) || !gefragt.Contains(Convert.ToInt32(ra.GetValue(spalte))))
                    {
                        continue;
                    }
                    FuelleZeile(ra, result);
                }
                return result;
            }

            // Because of the ORDER BY, each document's list is filled in payment date order with
            // id as the tie-break, in both branches.
            foreach (var block in IdBloecke(ids))
            {
                using var alle = con.CreateCommand();
                var namen = BaueIdParameter(alle, block);
                alle.CommandText = $"""

                    SELECT z.*
                    FROM dbo.[{TblZahlungen}] z
                    WHERE z.firma_id = @firma_id AND z.dokument_id IN ({namen})
                    ORDER BY z.dokument_id, z.zahlungsdatum, z.id;
                    """;
                alle.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                using var ra = await alle.ExecuteReaderAsync().ConfigureAwait(false);
                while (await ra.ReadAsync().ConfigureAwait(false))
                {
                    FuelleZeile(ra, result);
                }
            }
            return result;
        }

        private static void FuelleZeile(SqlDataReader r, Dictionary<int, List<ZahlungseingangModel>> result)
        {
            var zahlung = SqlModelMapper.Map<ZahlungseingangModel>(r);
            // Rows whose mapped DokumentId is null are dropped, so every list key is a real
            // document ID.
            if (zahlung?.DokumentId is not int dokumentId)
                return;

            // A list is created the first time an ID appears; later rows for that ID are appended
            // in read order.
            if (!result.TryGetValue(dokumentId, out var liste))
            {
                result[dokumentId] = liste = new List<ZahlungseingangModel>();
            }
            liste.Add(zahlung);
        }

        /// <summary>
        /// Setzt die TrackingNummer am Beleg.
        /// </summary>
        public async Task UpdateTrackingNummerAsync(int dokumentId, string? trackingNummer)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                UPDATE dbo.Dokumente
                SET TrackingNummer = @tracking,
                    Aenderungsdatum = CURRENT_TIMESTAMP
                WHERE Id = @id AND firma_id = @firma_id;
                """;
            // A null tracking number is written as NULL and clears the stored value.
            cmd.Parameters.AddWithValue("@tracking", (object?)trackingNummer ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", dokumentId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task UpdateAuftragStatusAsync(int dokumentId, int neuerStatus)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                UPDATE dbo.Dokumente
                SET Status = @status,
                    Aenderungsdatum = CURRENT_TIMESTAMP
                WHERE Id = @id AND firma_id = @firma_id;
                """;
            // The status is stored as a plain int; this update does not validate it.
            cmd.Parameters.AddWithValue("@status", neuerStatus);
            cmd.Parameters.AddWithValue("@id", dokumentId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
