/*
 * Reads and writes documents in dbo.Dokumente and their payment rows in
 * eingangbuch_Zahlungseingaenge on SQL Server. Every query filters on a firma_id: most methods
 * take it from the firma provider or GetCtx, while FindByNrAsync, FindByIdAsync and
 * FindByExterneRechnungsNrAsync take it as an argument. Each method opens its own connection from
 * the factory, except the InTransaction methods, which run their main command on a connection and
 * transaction the caller owns; ErzeugeVerbindung and AtomikKontext give such a caller what it
 * needs. Inserts and updates run through SqlAutoCommandBuilder plans and stamp company, user and
 * timestamps. After document writes a derived statistics table is refreshed on a best-effort
 * basis, and payment writes are mirrored to the optional ledger writer either at once, after the
 * caller's commit, or inside the caller's transaction.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels; // Dokument, Nummernkreis, ZahlungseingangModel, Attribute, etc.
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Licensing;
using BribeRio.SharedModels.Services;
using BribeRio.SharedModels.Statistik;
using BribeRio.SharedModels.Tax;
namespace BribeRio.Database.SqlRepository
{
        /// <summary>
        /// Implements both the document repository and the shipping document access on one class,
        /// so all of them share the same connection factory, context providers and cached schema
        /// probe.
        /// </summary>
        public class SqlDokumenteRepository : IDokumenteRepository, IVersandDokumentZugriff
        {
            /// <summary>
            /// Called once per operation; each call is expected to return a new, unopened
            /// connection, since callers open it and dispose it with using.
            /// </summary>
            private readonly Func<SqlConnection> _connectionFactory;
            /// <summary>
            /// Read again on each call rather than cached, so a change of the active company takes
            /// effect on the next query.
            /// </summary>
            private readonly Func<int> _firmaIdProvider;
            /// <summary>
            /// Only GetCtx checks this value; read-only queries that use the firma provider
            /// directly work without a logged-in user.
            /// </summary>
            private readonly Func<Guid?> _userIdProvider;
            /// <summary>
            /// Optional ledger mirror for payment rows; when null, every mirroring path below does
            /// nothing and reports success where it returns a value.
            /// </summary>
            private readonly IZahlungsledgerSchreiber _spiegel;
            /// <summary>
            /// Static, so the answer of the schema probe is shared by every repository instance in
            /// the process and is never reset; a column added later is only seen after a restart.
            /// </summary>
            private static bool? _hasPositionenColumn;
            /// <summary>
            /// Null means not yet probed; both flags are set together under _schemaLock, and
            /// EnsureSnapshotColumnsKnownAsync re-probes until both have a value.
            /// </summary>
            private static bool? _hasPositionenJsonColumn;

            /// <summary>Ab dieser Belegzahl je Firma wird der Gesamtabruf in ID-Bereiche aufgeteilt.</summary>
            public const int ParallelAb = 20000;
            /// <summary>
            /// Number of NTILE buckets IdBereicheAsync asks for, so a large company is read by four
            /// parallel queries, each on its own connection.
            /// </summary>
            private const int LeseTeile = 4;
            /// <summary>
            /// Used both as the insert/update target for the command builder and inside bracketed
            /// SQL text, so it must stay a plain table name without schema prefix.
            /// </summary>
            private const string TblZahlungen = "eingangbuch_Zahlungseingaenge";

        /// <summary>
        /// Probes INFORMATION_SCHEMA once for the two snapshot columns of dbo.Dokumente;
        /// BuildPositionenDataExpression depends on the result, so every caller must await this on
        /// an open connection before building SQL with that expression.
        /// </summary>
        private async Task EnsureSnapshotColumnsKnownAsync(SqlConnection con)
        {
            // Fast path after the first probe: no round trip once both flags are known.
            if (_hasPositionenColumn.HasValue && _hasPositionenJsonColumn.HasValue)
                return;

            using var cmd = con.CreateCommand();
            // MAX over a CASE turns the column list into one row with two 0/1 flags; if the table
            // has neither column the aggregate still yields a row, and if the table is absent the
            // values are NULL, which the IsDBNull checks read as false.
            cmd.CommandText = @"
SELECT
    MAX(CASE WHEN COLUMN_NAME = 'Positionen'     THEN 1 ELSE 0 END) AS HasPositionen,
    MAX(CASE WHEN COLUMN_NAME = 'PositionenJson' THEN 1 ELSE 0 END) AS HasPositionenJson
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'Dokumente';";

            using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

            bool hasPos = false;
            bool hasPosJson = false;

            if (await r.ReadAsync().ConfigureAwait(false))
            {
                hasPos = !r.IsDBNull(0) && r.GetInt32(0) == 1;
                hasPosJson = !r.IsDBNull(1) && r.GetInt32(1) == 1;
            }

            // Both flags are written inside the same lock so no other writer interleaves between
            // them; two concurrent first calls may both probe, and the later one simply writes the
            // same values again.
            lock (_schemaLock)
            {
                _hasPositionenColumn = hasPos;
                _hasPositionenJsonColumn = hasPosJson;
            }
        }

        /// <summary>
        /// Static lock object that guards the static schema flags across all instances.
        /// </summary>
        private static readonly object _schemaLock = new();

        /// <summary>
        /// Returns a SQL fragment naming the position JSON source; with both columns present, a
        /// Positionen value that is NULL, empty or only spaces falls back to PositionenJson, e.g.
        /// Positionen = '   ' yields the PositionenJson text.
        /// </summary>
        private static string BuildPositionenDataExpression()
        {
            // zuerst gefüllte Positionen, dann PositionenJson als Fallback
            var hasPos = _hasPositionenColumn == true;
            // Comparing with true treats a not-yet-probed null the same as an absent column, so
            // skipping the probe silently yields the NULL expression below.
            var hasJson = _hasPositionenJsonColumn == true;

            if (hasPos && hasJson)
                return "COALESCE(NULLIF(LTRIM(RTRIM(Positionen)), ''), PositionenJson)";
            if (hasPos)
                return "Positionen";
            if (hasJson)
                return "PositionenJson";

            // Typed NULL keeps the selected column an NVARCHAR even when no source column exists,
            // so readers get DBNull and return empty position lists instead of failing.
            return "CAST(NULL AS NVARCHAR(MAX))";
        }

        /// <summary>
        /// One builder per repository instance; every insert and update plan comes from it.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlDokumenteRepository(
                Func<SqlConnection> connectionFactory,
                Func<int> firmaIdProvider,
                Func<Guid?> userIdProvider,
                IZahlungsledgerSchreiber? spiegel = null)
            {
                // All three providers are required; only the ledger mirror may be omitted.
                _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
                _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
                _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
                _spiegel = spiegel;
            }

            /// <summary>
            /// Builds the firma/user context used to stamp inserts and fill plan parameters;
            /// firmaId is passed through unchecked, but a null or empty user id throws
            /// InvalidOperationException before any database work starts.
            /// </summary>
            private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
            {
                int firmaId = _firmaIdProvider();
                Guid? userId = _userIdProvider();

                if (userId == null || userId == Guid.Empty)
                    throw new InvalidOperationException(
                        "Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

                return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
            }

            /// <summary>
            /// Export read over all documents of the current company with a fixed column subset,
            /// ordered by id so repeated exports list rows in the same order; no user context is
            /// required.
            /// </summary>
            public async Task<List<Dokument>> GetKundenExportDokumenteAsync()
            {
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandTimeout = 120;
                // Only these twelve columns are selected, so the mapper sees nothing else from the
                // row.
                cmd.CommandText = @"SELECT id,firma_id,KundeId,Nr,DokumentTyp,DokumentStatus,Datum,Netto,Brutto,Storniert,KorrekturRichtung,CorrectionMetadataJson FROM dbo.Dokumente WHERE firma_id = @firma_id ORDER BY id;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                var result = new List<Dokument>();
                using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                    result.Add(SqlModelMapper.Map<Dokument>(reader));
                return result;
            }

            /// <summary>
            /// Export of sales documents with their positions: only the three invoice types are
            /// read, and the position JSON comes from the probed column expression aliased as
            /// ExportPositionen.
            /// </summary>
            public async Task<List<Dokument>> GetProduktExportVerkaeufeAsync()
            {
                var firmaId = _firmaIdProvider();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);
                // Must run before BuildPositionenDataExpression below, otherwise the expression
                // would be the NULL cast and every row would get an empty position list.
                await EnsureSnapshotColumnsKnownAsync(con);

                using var cmd = con.CreateCommand();
                cmd.CommandTimeout = 120;
                cmd.CommandText = @"SELECT id,firma_id,Nr,Datum,DokumentTyp,DokumentStatus,Storniert,KundeId,KundeVorname,KundeNachname,
                " + BuildPositionenDataExpression() + @" AS ExportPositionen
                FROM dbo.Dokumente WHERE firma_id = @firma_id
                AND DokumentTyp IN ('Rechnung', 'Abschlagsrechnung', 'Schlussrechnung') ORDER BY id;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);

                var result = new List<Dokument>();
                using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    var row = SqlModelMapper.Map<Dokument>(reader);
                    // The alias is read directly from the reader because it is not a Dokument
                    // column; DBNull becomes null through the as-cast.
                    var json = reader["ExportPositionen"] as string;
                    // Blank JSON or JSON that deserializes to null both become an empty list, so
                    // callers can iterate Positionen without null checks; malformed JSON is not
                    // caught here and ends the whole export with an exception.
                    row.Positionen = string.IsNullOrWhiteSpace(json)
                        ? new List<DokumentPositionSnapshot>()
                        : JsonConvert.DeserializeObject<List<DokumentPositionSnapshot>>(json) ??
                          new List<DokumentPositionSnapshot>();

                    result.Add(row);
                }

                return result;
            }

            /// <summary>
            /// Full document list of the current company, sorted by Nr descending in both the
            /// single and the split read path.
            /// </summary>
            public async Task<ObservableCollection<Dokument>> GetDokumenteAsync()
            {
                var firmaId = _firmaIdProvider();

                try
                {
                    // First attempt includes the shipment carrier join.
                    return await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: true);
                }
                catch (Exception)
                {
                    // Any exception from the first attempt, whatever its cause, leads to a second
                    // full read without the carrier join; a failure there reaches the caller.
                    return await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: false);
                }
            }

            // Nur die geforderten Belege laden, blockweise.
            public async Task<List<Dokument>> GetDokumenteByIdsAsync(IReadOnlyCollection<int> ids)
            {
                // Null or empty input returns an empty list without opening a connection.
                var ergebnis = new List<Dokument>();
                if (ids == null || ids.Count == 0)
                    return ergebnis;

                var firmaId = _firmaIdProvider();
                // IdBloecke removes duplicates and splits into blocks of at most IdBlockGroesse,
                // keeping each command under the SQL Server limit of 2100 parameters; the result
                // is ordered per block, each block by Nr descending, not globally.
                foreach (var block in IdBloecke(ids))
                {
                    ObservableCollection<Dokument> teil;
                    try
                    {
                        // Each block gets its own carrier-join attempt and fallback, so one result
                        // list can mix documents read with and without the carrier code.
                        teil = await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: true, nurIds: block)
                            .ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        teil = await ReadDokumenteAsync(firmaId, includeVersandCarrierCode: false, nurIds: block)
                            .ConfigureAwait(false);
                    }

                    ergebnis.AddRange(teil);
                }

                return ergebnis;
            }

            /// <summary>
            /// Chooses between one query and a parallel split: a filtered read by IDs is always a
            /// single query, while an unfiltered read asks IdBereicheAsync whether to split into ID
            /// ranges.
            /// </summary>
            private async Task<ObservableCollection<Dokument>> ReadDokumenteAsync(int firmaId, bool includeVersandCarrierCode, IReadOnlyList<int>? nurIds = null)
            {
                if (nurIds == null)
                {
                    // Costs an extra connection and count query per full read; for companies below
                    // ParallelAb it returns an empty list and the single query below runs.
                    var bereiche = await IdBereicheAsync(firmaId).ConfigureAwait(false);
                    if (bereiche.Count > 1)
                    {
                        // Starts one LeseDokumenteAsync per range at once, each on its own
                        // connection, and waits for all; if any range fails, WhenAll throws and
                        // the caller's fallback re-reads everything.
                        var teile = await Task.WhenAll(bereiche
                            .Select(bereich => LeseDokumenteAsync(firmaId, includeVersandCarrierCode, null, bereich)))
                            .ConfigureAwait(false);
                        // Pre-sizes the merged list to the total row count so AddRange does not
                        // reallocate.
                        var alle = new List<Dokument>(teile.Sum(teil => teil.Count));
                        foreach (var teil in teile)
                            alle.AddRange(teil);
                        // The range queries return unsorted rows, so the Nr-descending order of
                        // the single-query path is restored here in memory.
                        return new ObservableCollection<Dokument>(alle.OrderByDescending(d => d.Nr));
                    }
                }

                return new ObservableCollection<Dokument>(
                    await LeseDokumenteAsync(firmaId, includeVersandCarrierCode, nurIds, null).ConfigureAwait(false));
            }

            /// <summary>Teilt die Belege einer Firma ab <see cref="ParallelAb"/> Belegen in
            /// <see cref="LeseTeile"/> gleich große ID-Bereiche; darunter kommt keine Zeile zurück.</summary>
            private async Task<List<(int Von, int Bis)>> IdBereicheAsync(int firmaId)
            {
                // Returns one (Von, Bis) pair per NTILE bucket, or none below the threshold; e.g.
                // 20,000 documents with 4 tiles give four ranges of 5,000 IDs each, inclusive at
                // both ends.
                var bereiche = new List<(int Von, int Bis)>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                // When the count is below @ab the IF skips the SELECT, so the reader has no rows
                // and the list stays empty; NTILE numbers rows by ID so the buckets are contiguous
                // and cover every document once.
                cmd.CommandText = @"
IF (SELECT COUNT(*) FROM dbo.Dokumente WHERE firma_id = @firma_id) >= @ab
    SELECT MIN(ID) AS von, MAX(ID) AS bis
    FROM (SELECT ID, NTILE(@teile) OVER (ORDER BY ID) AS teil
          FROM dbo.Dokumente WHERE firma_id = @firma_id) x
    GROUP BY teil
    ORDER BY teil;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@ab", ParallelAb);
                cmd.Parameters.AddWithValue("@teile", LeseTeile);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    bereiche.Add((Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1))));
                return bereiche;
            }

            /// <summary>
            /// Core document read: builds a WHERE fragment from optional ID list and ID range,
            /// picks the carrier-join or plain SELECT, and maps every row through SqlModelMapper.
            /// </summary>
            private async Task<List<Dokument>> LeseDokumenteAsync(int firmaId, bool includeVersandCarrierCode, IReadOnlyList<int>? nurIds, (int Von, int Bis)? bereich)
            {
                var list = new List<Dokument>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandTimeout = 120;

                // Optional nur die übergebenen Belege lesen.
                var filter = "";
                string? orderBy = "Nr DESC";
                if (nurIds != null)
                {
                    // One parameter per ID, e.g. IDs [5, 9] give " AND {0}ID IN (@id0,@id1)",
                    // which becomes " AND d.ID IN (@id0,@id1)" in the join query.
                    var parameter = new string[nurIds.Count];
                    for (var i = 0; i < nurIds.Count; i++)
                    {
                        parameter[i] = "@id" + i;
                        cmd.Parameters.AddWithValue(parameter[i], nurIds[i]);
                    }

                    // An empty ID list becomes a condition that matches nothing, so the query
                    // returns no rows.
                    filter = parameter.Length == 0
                        ? " AND 1 = 0"
                        : " AND {0}ID IN (" + string.Join(",", parameter) + ")";
                }

                // Ein ID-Bereich liest alle Belege des Bereichs; sortiert wird erst nach dem Zusammenführen.
                if (bereich is { } br)
                {
                    // BETWEEN is inclusive at both ends, matching the MIN/MAX bounds from
                    // IdBereicheAsync, so boundary IDs are read exactly once.
                    filter += " AND {0}ID BETWEEN @von AND @bis";
                    cmd.Parameters.AddWithValue("@von", br.Von);
                    cmd.Parameters.AddWithValue("@bis", br.Bis);
                    orderBy = null;
                }

                // The carrier subquery groups shipments per document and takes MAX(c.Code), so a
                // document with several shipments gets one code and the LEFT JOIN keeps documents
                // without shipments, whose code is NULL.
                cmd.CommandText = includeVersandCarrierCode
                    ? @"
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
WHERE d.firma_id = @firma_id" + string.Format(filter, "d.") + (orderBy == null ? "" : "\r\nORDER BY d." + orderBy) + ";"
                    : @"
SELECT *
FROM dbo.Dokumente
WHERE firma_id = @firma_id" + string.Format(filter, "") + (orderBy == null ? "" : "\r\nORDER BY " + orderBy) + ";";
                // @firma_id is used both in the outer WHERE and in the carrier subquery, so
                // shipments of other companies are never joined.
                cmd.Parameters.AddWithValue("@firma_id", firmaId);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<Dokument>(r));
                return list;
            }

            /// <summary>
            /// Inserts a new document: stamps user, company and both timestamps from the current
            /// context, checks the document quota, inserts through the builder plan, stores the new
            /// ID on the object and refreshes statistics.
            /// </summary>
            public async Task<Dokument> AddDokumentAsync(Dokument dokument)
            {
                if (dokument == null) throw new ArgumentNullException(nameof(dokument));

                // Called before any mutation of the document, so a missing user throws without
                // touching the object.
                var ctx = GetCtx();
                dokument.User_Id = ctx.UserId;
                dokument.FirmaID = ctx.firma_id;

                dokument.Aenderungsdatum = DateTime.Now;
                dokument.AngelegtAm = DateTime.Now;

                using var con = _connectionFactory();
                await con.OpenAsync();

                // Kontingentsperre: vor der Anlage gegen das Belegkontingent der Firma prüfen.
                await BelegKontingentSperre.PruefeAsync(
                    ctx.firma_id, dokument,
                    (von, bis) => ZaehleKontingentBelegeAsync(con, null, ctx.firma_id, von, bis));

                // The plan's SQL is expected to return the new key as a scalar, which is read back
                // below.
                var plan = await _builder.BuildInsertAsync<Dokument>(con, "Dokumente");

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, dokument, ctx);

                object? newIdObj = await cmd.ExecuteScalarAsync();
                // Convert.ToInt32 on a DBNull scalar would throw, so the plan must return a value
                // for the ID to be set.
                dokument.ID = Convert.ToInt32(newIdObj);

                // Swallows its own failures, so a statistics problem never fails an insert that
                // has already been written.
                await SyncStatistikPositionAsync(dokument);

                return dokument;
            }

            /// <summary>Anzahl aller Kontingent-Belege einer Firma im halboffenen Zeitraum
            /// <c>[von, bis)</c>.</summary>
            public async Task<int> ZaehleKontingentBelegeAsync(DateTime von, DateTime bis)
            {
                var ctx = GetCtx();
                using var con = _connectionFactory();
                await con.OpenAsync();
                return await ZaehleKontingentBelegeAsync(con, null, ctx.firma_id, von, bis);
            }

            /// <summary>
            /// Counts numbered quota documents with Datum in [von, bis); e.g. a window from the
            /// first of one month to the first of the next counts every day of that month exactly
            /// once, because the upper bound is exclusive.
            /// </summary>
            internal static async Task<int> ZaehleKontingentBelegeAsync(SqlConnection con, SqlTransaction? tx, int firmaId, DateTime von, DateTime bis)
            {
                // Gezählt werden nur nummerierte Belege der Kontingent-Belegtypen.
                var typen = BelegKontingent.Typwerte;
                // One parameter per quota type, @typ0, @typ1 and so on, formatted with the
                // invariant culture so names never depend on the thread culture.
                var typParameter = typen.Select((_, i) => "@typ" + i.ToString(CultureInfo.InvariantCulture)).ToArray();
                using var cmd = con.CreateCommand();
                // Allows the count to run inside a caller's transaction, so it also sees rows that
                // transaction has inserted but not yet committed.
                cmd.Transaction = tx;
                // ISNULL(Nr, 0) > 0 leaves out drafts and unnumbered rows, and trimming
                // DokumentTyp lets rows with padded type text still match.
                cmd.CommandText = "SELECT COUNT(*) FROM dbo.Dokumente WHERE firma_id = @firma_id AND ISNULL(Nr, 0) > 0 AND Datum >= @von AND Datum < @bis AND LTRIM(RTRIM(DokumentTyp)) IN ("
                    + string.Join(", ", typParameter) + ");";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                // Explicit DateTime2 keeps full precision for both bounds instead of the type
                // AddWithValue would infer.
                cmd.Parameters.Add("@von", SqlDbType.DateTime2).Value = von;
                cmd.Parameters.Add("@bis", SqlDbType.DateTime2).Value = bis;
                for (var i = 0; i < typParameter.Length; i++)
                    cmd.Parameters.Add(typParameter[i], SqlDbType.NVarChar, 64).Value = typen[i];

                return Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }

            // Eigene Verbindung für Aufrufer, die ein eigenes Transaktionsfenster öffnen.
            public SqlConnection ErzeugeVerbindung() => _connectionFactory();

            // Aktueller Erfassungs-Kontext (Firma/Benutzer) für einen späteren Commit.
            public SqlAutoCommandBuilder.SqlRepoContext AtomikKontext() => GetCtx();

            /// <summary>
            /// Transactional insert on the caller's connection: stamps the document, checks the
            /// quota inside the transaction and inserts; it does not refresh statistics, which
            /// SyncStatistikNachFinalisierungAsync can do after the caller commits.
            /// </summary>
            public async Task<Dokument> AddDokumentInTransactionAsync(
                Dokument dokument,
                SqlConnection con,
                SqlTransaction tx,
                SqlAutoCommandBuilder.SqlRepoContext? erfassterKontext = null)
            {
                if (dokument == null) throw new ArgumentNullException(nameof(dokument));
                if (con == null) throw new ArgumentNullException(nameof(con));
                if (tx == null) throw new ArgumentNullException(nameof(tx));

                // A context captured earlier with AtomikKontext takes precedence, so the current
                // user is only read when none was passed.
                var ctx = erfassterKontext ?? GetCtx();
                dokument.User_Id = ctx.UserId;
                dokument.FirmaID = ctx.firma_id;
                dokument.Aenderungsdatum = DateTime.Now;
                dokument.AngelegtAm = DateTime.Now;

                // Counting with tx means documents inserted earlier in the same transaction count
                // against the quota too.
                await BelegKontingentSperre.PruefeAsync(
                    ctx.firma_id, dokument,
                    (von, bis) => ZaehleKontingentBelegeAsync(con, tx, ctx.firma_id, von, bis));

                SqlAutoCommandBuilder.SqlInsertPlan<Dokument> plan;
                // The plan is built on a separate short-lived connection, so whatever the builder
                // does with a connection never runs on the one holding the open transaction, where
                // SqlClient rejects commands that lack the Transaction property.
                using (var planCon = _connectionFactory())
                {
                    await planCon.OpenAsync();
                    plan = await _builder.BuildInsertAsync<Dokument>(planCon, "Dokumente");
                }

                using var cmd = con.CreateCommand();
                // Required because the connection has a pending local transaction; without it
                // ExecuteScalar would throw.
                cmd.Transaction = tx;
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, dokument, ctx);

                object? newIdObj = await cmd.ExecuteScalarAsync();
                dokument.ID = Convert.ToInt32(newIdObj);

                return dokument;
            }

            /// <summary>Statistik-Spiegel nach der Finalisierung nachziehen.</summary>
            public Task SyncStatistikNachFinalisierungAsync(Dokument dokument)
                => SyncStatistikPositionAsync(dokument);

            /// <summary>
            /// Transactional insert of a payment row on the caller's connection; the ledger is not
            /// mirrored here, so the caller follows up with SpiegleZahlungNachCommitAsync or
            /// SpiegleZahlungenInTransaktionAsync.
            /// </summary>
            public async Task<ZahlungseingangModel> AddZahlungseingangInTransactionAsync(ZahlungseingangModel zahlung, SqlConnection con, SqlTransaction tx)
            {
                if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));
                if (con == null) throw new ArgumentNullException(nameof(con));
                if (tx == null) throw new ArgumentNullException(nameof(tx));

                var ctx = GetCtx();
                zahlung.FirmaId = ctx.firma_id;
                zahlung.UserId = ctx.UserId;

                // A default ErstelltAm equals DateTime.MinValue and is replaced with the current
                // local time; any real value set by the caller is kept.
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

                object? newIdObj = await cmd.ExecuteScalarAsync();
                // The new key is written through the mapper by the property name "id" rather than
                // through a typed property.
                SqlModelMapper.TrySet(zahlung, "id", Convert.ToInt32(newIdObj));

                return zahlung;
            }

            /// <summary>Spiegelt eine angelegte Zahlung nach dem Commit in das Zahlungsledger.</summary>
            public async Task SpiegleZahlungNachCommitAsync(ZahlungseingangModel zahlung)
            {
                if (_spiegel != null)
                    await _spiegel.SpiegleAnlageAsync(zahlung);
            }

            /// <summary>
            /// Maps the mutation kind to one mirror call; any kind other than Loeschung or
            /// Aenderung is mirrored as a new entry.
            /// </summary>
            public async Task SpiegleZahlungsMutationNachCommitAsync(ZahlungsMutation mutation)
            {
                if (_spiegel == null) return;
                if (mutation.Art == ZahlungsAenderung.Loeschung)
                    await _spiegel.SpiegleLoeschungAsync(mutation.Zahlung.Id);
                else if (mutation.Art == ZahlungsAenderung.Aenderung)
                    await _spiegel.SpiegleAenderungAsync(mutation.Zahlung);
                else
                    await _spiegel.SpiegleAnlageAsync(mutation.Zahlung);
            }

            /// <remarks>
            /// Nur ein <see cref="SqlZahlungsledgerSchreiber"/> kann innerhalb der Transaktion spiegeln;
            /// jeder andere Spiegel liefert <c>false</c>.
            /// </remarks>
            public async Task<bool> SpiegleZahlungenInTransaktionAsync(
                IReadOnlyList<ZahlungsMutation> mutationen, SqlConnection con, SqlTransaction tx)
            {
                // Returns true when no mirror exists, since there is nothing to write; false tells
                // the caller the mirroring still has to happen after commit.
                if (_spiegel == null) return true;
                if (_spiegel is not SqlZahlungsledgerSchreiber sql) return false;
                // Mutations are applied in list order on the same connection and transaction, so
                // they commit or roll back together with the caller's other work.
                foreach (var m in mutationen)
                    await sql.SpiegleInTransaktionAsync(m, con, tx);
                return true;
            }

            /// <summary>
            /// Updates the row matched by id and firma_id through the builder's update plan; zero
            /// affected rows, e.g. a wrong company or a deleted row, returns false and skips the
            /// statistics refresh.
            /// </summary>
            public async Task<bool> UpdateDokumentAsync(Dokument dokument)
            {
                if (dokument == null) throw new ArgumentNullException(nameof(dokument));
                // Set before GetCtx, so the object's Aenderungsdatum changes even when GetCtx
                // throws afterwards.
                dokument.Aenderungsdatum = DateTime.Now;
                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync();

                var plan = await _builder.BuildUpdateAsync<Dokument>(con, "Dokumente", "id", "firma_id");

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                // The ID is passed explicitly as idValue for the key column named in
                // BuildUpdateAsync.
                plan.FillParams(cmd, dokument, ctx, idValue: dokument.ID);

                int affected = await cmd.ExecuteNonQueryAsync();

                if (affected > 0)
                    await SyncStatistikPositionAsync(dokument);

                return affected > 0;
            }

            /// <summary>
            /// Update with snapshot guards and a re-read: returns the row as stored after a
            /// successful update, or the unchanged input when nothing was updated.
            /// </summary>
            public async Task<Dokument?> UpdateDokument1Async(Dokument dokument)
            {
                // Festgeschriebene Kalkulations- und Steuer-Snapshots dürfen sich nicht ändern.
                if (dokument != null && dokument.ID > 0)
                {
                    // Extra round trip per update; when the row is not found the guards receive
                    // null as the stored snapshot.
                    var gespeichert = await GetDokumentByIdAsync(dokument.ID);
                    // Both guards compare stored against incoming snapshot and are expected to
                    // throw on a change, which stops the update before any write.
                    CalculationSnapshotImmutabilityGuard.EnsureUnchanged(gespeichert?.CalculationSnapshot, dokument.CalculationSnapshot);
                    DocumentTaxSnapshotImmutabilityGuard.EnsureUnchangedJson(gespeichert?.SteuerentscheidungSnapshotJson, dokument.SteuerentscheidungSnapshotJson);
                }

                var ok = await UpdateDokumentAsync(dokument!);
                if (!ok) return dokument;

                // WICHTIG: frisch aus DB lesen -> ECHTES Aenderungsdatum (nicht MinValue). Das ist der
                // Wert, den der Aufrufer nach erfolgreichem Save als "gültig" übernehmen muss.
                return await GetDokumentByIdAsync(dokument!.ID) ?? dokument;
            }

            /// <summary>
            /// Cancels a document by setting Storniert and the given status; the timestamp comes
            /// from the server's GETDATE(), not from the client clock.
            /// </summary>
            public async Task<bool> MarkiereStorniertAsync(int dokumentId, string? dokumentStatus)
            {
                // IDs of zero or less return false without a query.
                if (dokumentId <= 0) return false;

                using (var con = _connectionFactory())
                {
                    await con.OpenAsync();

                    using var cmd = con.CreateCommand();
                    cmd.CommandText = @"
UPDATE dbo.Dokumente
SET Storniert = 1, DokumentStatus = @status, Aenderungsdatum = GETDATE()
WHERE Id = @id AND firma_id = @firma_id;";
                    // A null status is written as SQL NULL and overwrites any existing status.
                    cmd.Parameters.AddWithValue("@status", (object?)dokumentStatus ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", dokumentId);
                    cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                    var affected = await cmd.ExecuteNonQueryAsync();
                    if (affected <= 0)
                        return false;
                }

                // The caller only supplies an ID, so the cancelled row is read back to give the
                // statistics sync a full document; the earlier connection is already disposed at
                // this point.
                var storniert = await GetDokumentByIdAsync(dokumentId);
                if (storniert != null)
                    await SyncStatistikPositionAsync(storniert);

                return true;
            }

            /// <summary>
            /// Saves changes to a draft, e.g. when confirming it: returns the freshly read document
            /// on success, and null when the input is not a draft type or the stored row is no
            /// longer a matching draft.
            /// </summary>
            public async Task<Dokument?> AktualisiereBelegentwurfAsync(Dokument dokument)
            {
                // BelegentwurfRegel.Belegart returning null marks types that have no draft
                // handling, so they are rejected without a query.
                if (dokument == null || dokument.ID <= 0 ||
                    BelegentwurfRegel.Belegart(dokument.DokumentTyp) == null)
                    return null;

                dokument.Aenderungsdatum = DateTime.Now;
                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync();

                // Kontingentsperre auch beim Bestätigen eines Entwurfs prüfen.
                await BelegKontingentSperre.PruefeAsync(
                    ctx.firma_id, dokument, (von, bis) => ZaehleKontingentBelegeAsync(con, null, ctx.firma_id, von, bis));

                // The plan is built before BeginTransaction, so any builder work on this
                // connection happens while no local transaction is pending.
                var plan = await _builder.BuildUpdateAsync<Dokument>(con, "Dokumente", "id", "firma_id");

                // Disposing an uncommitted SqlTransaction rolls it back, so an exception anywhere
                // below leaves the row unchanged.
                using var tx = con.BeginTransaction();

                // Entwurfsprüfung unter Sperre in derselben Transaktion wie das UPDATE.
                using (var pruefung = con.CreateCommand())
                {
                    pruefung.Transaction = tx;
                    // UPDLOCK with HOLDLOCK keeps the draft row locked until commit, so no other
                    // session can change or number it between this check and the UPDATE;
                    // comparisons trim and lowercase both type and status.
                    pruefung.CommandText = @"
SELECT COUNT(*) FROM dbo.Dokumente WITH (UPDLOCK, HOLDLOCK)
WHERE id = @id AND firma_id = @firma_id AND ISNULL(Nr, 0) <= 0
  AND LOWER(LTRIM(RTRIM(DokumentTyp))) = @typ AND LOWER(LTRIM(RTRIM(DokumentStatus))) = @status;";
                    pruefung.Parameters.AddWithValue("@id", dokument.ID);
                    pruefung.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    // DokumentTyp is known non-null here only if Belegart accepted it; the
                    // parameter is normalized the same way as the column side.
                    pruefung.Parameters.AddWithValue("@typ", dokument.DokumentTyp.Trim().ToLowerInvariant());
                    pruefung.Parameters.AddWithValue("@status", BelegentwurfRegel.Status.ToLowerInvariant());

                    if (Convert.ToInt32(await pruefung.ExecuteScalarAsync()) == 0)
                    {
                        tx.Rollback();
                        return null;
                    }
                }

                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, dokument, ctx, idValue: dokument.ID);
                    // Zero rows updated inside the lock rolls back and reports null like a failed
                    // check.
                    if (await cmd.ExecuteNonQueryAsync() == 0)
                    {
                        tx.Rollback();
                        return null;
                    }
                }

                tx.Commit();
                // Statistics are refreshed only after commit, from the in-memory document rather
                // than the stored row.
                await SyncStatistikPositionAsync(dokument);

                return await GetDokumentByIdAsync(dokument.ID) ?? dokument;
            }

            /// <summary>
            /// Deletes a document only while it is still an unnumbered draft of the given type;
            /// returns true when no row with that ID remains in the company afterwards.
            /// </summary>
            public async Task<bool> LoescheBelegentwurfAsync(int id, string dokumentTyp)
            {
                if (id <= 0 || BelegentwurfRegel.Belegart(dokumentTyp) == null)
                    return false;

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                // One batch: the conditional DELETE produces no result set, so ExecuteScalar
                // returns the COUNT from the second statement, telling whether the row survived.
                cmd.CommandText = @"
DELETE FROM dbo.Dokumente
WHERE Id = @id AND firma_id = @firma_id AND ISNULL(Nr, 0) <= 0
  AND LOWER(LTRIM(RTRIM(DokumentTyp))) = @typ AND LOWER(LTRIM(RTRIM(DokumentStatus))) = @status;
SELECT COUNT(*) FROM dbo.Dokumente WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@typ", dokumentTyp.Trim().ToLowerInvariant());
                cmd.Parameters.AddWithValue("@status", BelegentwurfRegel.Status.ToLowerInvariant());

                // An ID that never existed in this company also yields a count of 0 and therefore
                // true.
                var nochDa = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
                if (!nochDa)
                    await SyncStatistikPositionDeleteAsync(id, _firmaIdProvider());

                return !nochDa;
            }

            /// <summary>
            /// Deletes a document by ID within the current company with no state checks, then
            /// removes its statistics rows if a row was deleted.
            /// </summary>
            public async Task<bool> DeleteDokumentAsync(Dokument dokument)
            {
                if (dokument == null) throw new ArgumentNullException(nameof(dokument));

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
DELETE FROM dbo.Dokumente
WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", dokument.ID);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                int affected = await cmd.ExecuteNonQueryAsync();

                if (affected > 0)
                    await SyncStatistikPositionDeleteAsync(dokument.ID, _firmaIdProvider());

                return affected > 0;
            }

            /// <summary>
            /// Rebuilds the statistics projection for one document; documents without a positive ID
            /// are ignored, and every exception is swallowed, so statistics can fall behind the
            /// documents without any error reaching the caller.
            /// </summary>
            private async Task SyncStatistikPositionAsync(Dokument dokument)
            {
                if (dokument == null || dokument.ID <= 0) return;

                try
                {
                    // The document's own company wins; the provider is only used when FirmaID was
                    // never set.
                    var firmaId = dokument.FirmaID > 0 ? dokument.FirmaID : _firmaIdProvider();
                    var rows = BribeRio.SharedModels.Statistik.StatistikPositionProjektion
                        .Projiziere(dokument, false, false);

                    // A new statistics repository per call, sharing this repository's connection
                    // factory.
                    var statRepo = new SqlStatistikPositionRepository(_connectionFactory);
                    // Replaces rather than appends, so repeated syncs of the same document do not
                    // duplicate rows.
                    await statRepo.ReplaceForDokumentAsync(firmaId, dokument.ID, rows);
                }
                catch (Exception)
                {
                    // Statistik-Spiegel ist derived, Dokument darf deswegen nicht scheitern.
                }
            }

            /// <summary>
            /// Removes statistics rows of a deleted document; failures are swallowed for the same
            /// reason as in the sync above.
            /// </summary>
            private async Task SyncStatistikPositionDeleteAsync(int dokumentId, int firmaId)
            {
                if (dokumentId <= 0) return;
                try
                {
                    var statRepo = new SqlStatistikPositionRepository(_connectionFactory);
                    await statRepo.DeleteForDokumentAsync(firmaId, dokumentId);
                }
                catch (Exception)
                {
                    // derived, Dokument-Löschung schlägt deswegen nicht fehl.
                }
            }

            /// <summary>
            /// Reads one full row by ID; a row of another company is treated like a missing one and
            /// returns null.
            /// </summary>
            public async Task<Dokument?> GetDokumentByIdAsync(int id)
            {
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Dokumente
WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await r.ReadAsync().ConfigureAwait(false))
                    return SqlModelMapper.Map<Dokument>(r);

                return null;
            }

            /// <summary>
            /// Returns short infos keyed by ID; IDs that are zero or less, duplicates and IDs not
            /// found in the company are left out of the dictionary.
            /// </summary>
            public async Task<IReadOnlyDictionary<int, DokumentKurzinfo>> GetDokumentKurzinfosByIdsAsync(
                IReadOnlyCollection<int> ids)
            {
                var kurzinfos = new Dictionary<int, DokumentKurzinfo>();
                // A null collection is treated as empty.
                var idListe = (ids ?? Array.Empty<int>())
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();
                if (idListe.Count == 0) return kurzinfos;

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                // Blocks of 500 on one connection; each block has its own command, so parameter
                // names restart at @id0.
                foreach (var chunk in idListe.Chunk(500))
                {
                    using var cmd = con.CreateCommand();
                    var parameterNamen = new List<string>();
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        var parameter = "@id" + i;
                        parameterNamen.Add(parameter);
                        cmd.Parameters.AddWithValue(parameter, chunk[i]);
                    }
                    cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                    cmd.CommandText =
                        "SELECT Id, Nr, DokumentTyp, KundeId, Datum, DokumentStatus " +
                        "FROM dbo.Dokumente WHERE firma_id = @firma_id AND Id IN (" +
                        string.Join(",", parameterNamen) + ");";

                    using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Defensive read: a DBNull or non-positive ID skips the row.
                        var id = r["Id"] is DBNull ? 0 : Convert.ToInt32(r["Id"]);
                        if (id <= 0) continue;
                        // NULL columns become 0, an empty string or default(DateTime), so
                        // consumers get no nulls in these fields.
                        kurzinfos[id] = new DokumentKurzinfo
                        {
                            Id = id,
                            Nr = r["Nr"] is DBNull ? 0 : Convert.ToInt32(r["Nr"]),
                            DokumentTyp = r["DokumentTyp"] is DBNull ? "" : Convert.ToString(r["DokumentTyp"]) ?? "",
                            KundeId = r["KundeId"] is DBNull ? 0 : Convert.ToInt32(r["KundeId"]),
                            Datum = r["Datum"] is DBNull ? default : Convert.ToDateTime(r["Datum"]),
                            DokumentStatus = r["DokumentStatus"] is DBNull ? "" : Convert.ToString(r["DokumentStatus"]) ?? ""
                        };
                    }
                }

                return kurzinfos;
            }

            /// <summary>Belegtypen und Startnummer des Nummernkreises einer Belegart; die Verbindung ist
            /// bereits offen. Fehlt die Tabelle dbo.Nummernkreise oder schlägt die Lesung mit einem
            /// SQL-Fehler fehl, gilt der Regelbestand.</summary>
            private async Task<(IReadOnlyList<string> Typen, int? Startnummer)> NummernraumAsync(SqlConnection con, DokumentArt art)
            {
                // Reads all number ranges of the company and lets NummernkreisRegel derive the
                // document types and start number; e.g. with no readable ranges both come from the
                // rule's defaults for the given DokumentArt.
                var kreise = new List<Nummernkreis>();
                try
                {
                    using var cmd = con.CreateCommand();
                    // When the table is absent the IF skips the SELECT, so the reader has no rows
                    // and the defaults apply without an exception.
                    cmd.CommandText = @"
IF OBJECT_ID(N'dbo.Nummernkreise', N'U') IS NOT NULL
    SELECT * FROM dbo.Nummernkreise WHERE firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                    using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                        kreise.Add(SqlModelMapper.Map<Nummernkreis>(r));
                }
                catch (SqlException)
                {
                    // Ohne lesbare Nummernkreise auf den Regelbestand zurückfallen.
                    kreise.Clear();
                }
                return (NummernkreisRegel.Belegtypen(kreise, art), NummernkreisRegel.Startnummer(kreise, art));
            }

            /// <summary>Parametrisierter DokumentTyp-Filter über alle übergebenen Belegtypen.</summary>
            private static string TypFilter(SqlCommand cmd, IReadOnlyList<string> typen)
            {
                var parameter = new List<string>(typen.Count);
                for (var i = 0; i < typen.Count; i++)
                {
                    parameter.Add("@typ" + i);
                    cmd.Parameters.AddWithValue("@typ" + i, typen[i]);
                }

                return "DokumentTyp IN (" + string.Join(", ", parameter) + ")";
            }

            /// <summary>
            /// Finds the highest-numbered document in the whole number range of the type,
            /// optionally below maxNrExklusiv, and lets NummernkreisRegel decide between it and the
            /// configured start number.
            /// </summary>
            public async Task<Dokument?> GetLastDokumentNr(DokumentArt dokumentArt, int? maxNrExklusiv = null)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                // Opens the range lookup on the same connection before the main command is built.
                var (typen, startnummer) = await NummernraumAsync(con, dokumentArt);

                using var cmd = con.CreateCommand();
                // TypFilter is called while building the text and adds its parameters to cmd at
                // that moment, before the remaining parameters below.
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND " + TypFilter(cmd, typen) + @"
  AND (@max_nr IS NULL OR Nr < @max_nr)
ORDER BY Nr DESC;";

                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                // The cast to object lets the null int become DBNull instead of failing
                // AddWithValue.
                cmd.Parameters.AddWithValue("@max_nr", (object?)maxNrExklusiv ?? DBNull.Value);

                Dokument? letzter = null;
                using (var r = await cmd.ExecuteReaderAsync())
                {
                    if (await r.ReadAsync())
                        letzter = SqlModelMapper.Map<Dokument>(r);
                }

                return NummernkreisRegel.LetzterOderStart(letzter, startnummer, dokumentArt, maxNrExklusiv);
            }

            /// <summary>Höchste vergebene Nr im Nummernraum der Belegart — eine Abfrage statt des
            /// Zurückblätterns über <see cref="GetLastDokumentNr"/>.</summary>
            public async Task<int> GetHoechsteVergebeneNrAsync(DokumentArt dokumentArt)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                var (typen, _) = await NummernraumAsync(con, dokumentArt);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT ISNULL(MAX(Nr), 0)
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND " + TypFilter(cmd, typen) + ";";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                var scalar = await cmd.ExecuteScalarAsync();
                // Negative maxima are clamped to 0, so the result is never below zero.
                return scalar == null || scalar is DBNull ? 0 : Math.Max(0, Convert.ToInt32(scalar));
            }

            /// <summary>Höchste vergebene Nr <b>exakt</b> des Belegtyps; anders als
            /// <see cref="GetHoechsteVergebeneNrAsync"/> ohne verwandte Belegtypen.</summary>
            public async Task<int> GetHoechsteNrExaktAsync(DokumentArt dokumentArt)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT ISNULL(MAX(Nr), 0)
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND DokumentTyp = @typ;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@typ", dokumentArt.GetDescription());

                var scalar = await cmd.ExecuteScalarAsync();
                return scalar == null || scalar is DBNull ? 0 : Math.Max(0, Convert.ToInt32(scalar));
            }

            /// <summary>
            /// Duplicate check across every type of the number range; a number of zero or less
            /// returns false without a query.
            /// </summary>
            public async Task<bool> DokumentExistsAlready(DokumentArt dokumentArt, int dokumentNr)
            {
                if (dokumentNr <= 0) return false;

                using var con = _connectionFactory();
                await con.OpenAsync();

                var (typen, _) = await NummernraumAsync(con, dokumentArt);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 1
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND " + TypFilter(cmd, typen) + @"
  AND Nr = @nr;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@nr", dokumentNr);

                // SELECT TOP 1 1 gives a scalar of 1 on a hit and null when no row matches, so the
                // null test decides existence.
                var scalar = await cmd.ExecuteScalarAsync();
                return scalar != null;
            }

            /// <summary>Exakte Duplikatprüfung im Belegtyp; anders als
            /// <see cref="DokumentExistsAlready"/> ohne verwandte Belegtypen.</summary>
            public async Task<bool> DokumentExistsExaktAsync(DokumentArt dokumentArt, int dokumentNr)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 1
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND DokumentTyp = @typ
  AND Nr = @nr;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@typ", dokumentArt.GetDescription());
                cmd.Parameters.AddWithValue("@nr", dokumentNr);

                var scalar = await cmd.ExecuteScalarAsync();
                return scalar != null;
            }

            /// <summary>
            /// Finds up to five possible duplicates: same customer and type, same calendar day,
            /// gross within 0.02 and not cancelled, newest first; e.g. brutto 100.00 matches stored
            /// amounts from 99.98 to 100.02.
            /// </summary>
            public async Task<List<Dokument>> FindSimilarDokumenteAsync(int kundeId, string dokumentTyp, DateTime dokumentDatum, decimal brutto, int excludeDokumentId = 0)
            {
                var result = new List<Dokument>();
                // Without a customer or type no search runs and the list stays empty.
                if (kundeId <= 0 || string.IsNullOrWhiteSpace(dokumentTyp)) return result;

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 5 Id, Nr, Datum, Brutto, DokumentTyp, KundeId, Storniert, KundeVorname, KundeNachname, Titel
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND KundeId = @kundeId
  AND DokumentTyp = @typ
  AND CAST(Datum AS DATE) = CAST(@datum AS DATE)
  AND ABS(CAST(Brutto AS DECIMAL(18, 4)) - @brutto) <= @tol
  AND ISNULL(Storniert, 0) = 0
  AND (@excludeId <= 0 OR Id <> @excludeId)
ORDER BY Id DESC;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@kundeId", kundeId);
                cmd.Parameters.AddWithValue("@typ", dokumentTyp.Trim());
                cmd.Parameters.Add("@datum", SqlDbType.Date).Value = dokumentDatum.Date;
                cmd.Parameters.AddWithValue("@brutto", brutto);
                cmd.Parameters.AddWithValue("@tol", 0.02m);
                cmd.Parameters.AddWithValue("@excludeId", excludeDokumentId);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    result.Add(SqlModelMapper.Map<Dokument>(r));
                return result;
            }

            /// <summary>
            /// Lightweight list for change detection: only ID and Aenderungsdatum are read, and
            /// every other property keeps its default.
            /// </summary>
            public async Task<IEnumerable<Dokument>> GetDokumenteIdAndAendrungsdatumAsync()
            {
                var list = new List<Dokument>();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT Id, Aenderungsdatum
FROM dbo.Dokumente
WHERE firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                {
                    var d = new Dokument
                    {
                        ID = r.GetInt32(0),
                        Aenderungsdatum = r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1)
                    };
                    list.Add(d);
                }

                return list;
            }

            /// <summary>
            /// Counts all documents of the current company, without type or state filters.
            /// </summary>
            public async Task<int> GetDokumentenCountAsync()
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT COUNT(*)
FROM dbo.Dokumente
WHERE firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                return Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }

            /// <summary>
            /// Reads one page ordered by Nr descending; e.g. page 3 with pageSize 50 gives offset
            /// 100 and rows 101 to 150.
            /// </summary>
            public async Task<List<Dokument>> GetPagedDokumentenAsync(int page, int pageSize)
            {
                // Page numbers below 1 are treated as the first page, and a non-positive page size
                // falls back to 50.
                if (page < 1) page = 1;
                if (pageSize <= 0) pageSize = 50;

                var offset = (page - 1) * pageSize;

                var list = new List<Dokument>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT Id, Nr, Datum, AngelegtAm, Versandkosten, Rabatt, Netto, Ust, Brutto, Titel
FROM dbo.Dokumente
WHERE firma_id = @firma_id
ORDER BY Nr DESC
OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@offset", offset);
                cmd.Parameters.AddWithValue("@limit", pageSize);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<Dokument>(r));

                return list;
            }

            /// <summary>Belege, deren Zahlungseingang im Zeitraum liegt und die als bezahlt markiert sind;
            /// gefiltert in SQL statt im Speicher.</summary>
            public async Task<List<Dokument>> GetDokumenteBezahltImZeitraumAsync(DateTime von, DateTime bis)
            {
                var bezahlte = new List<Dokument>();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND Bezahlt = 1
  AND ZahlungseingangDatum >= @von AND ZahlungseingangDatum <= @bis
ORDER BY ZahlungseingangDatum;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@von", von);
                cmd.Parameters.AddWithValue("@bis", bis);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    bezahlte.Add(SqlModelMapper.Map<Dokument>(r));

                return bezahlte;
            }

            /// <summary>Belege eines Datumsbereichs, nach Datum sortiert.</summary>
            public async Task<List<Dokument>> GetDokumenteByDatumRangeAsync(DateTime von, DateTime bis)
            {
                var list = new List<Dokument>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND Datum >= @von AND Datum <= @bis
ORDER BY Datum;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@von", von);
                cmd.Parameters.AddWithValue("@bis", bis);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<Dokument>(r));
                return list;
            }

            /// <summary>
            /// All documents of one customer in the current company, oldest date first.
            /// </summary>
            public async Task<List<Dokument>> GetDokumenteByKundeIdAsync(int kundeId)
            {
                var list = new List<Dokument>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND KundeId = @kundeId
ORDER BY Datum;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@kundeId", kundeId);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<Dokument>(r));
                return list;
            }

            /// <summary>
            /// Finds documents whose PositionenJson text contains the product ID or the article
            /// number; only that column is searched, not Positionen.
            /// </summary>
            public async Task<List<Dokument>> GetDokumenteByProduktAsync(int produktId, string artikelNr)
            {
                var list = new List<Dokument>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND (
        (@pid > 0 AND PositionenJson LIKE @pidPattern)
     OR (@artNr <> '' AND PositionenJson LIKE @artPattern)
      )
ORDER BY Datum;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@pid", produktId);
                // The [^0-9] after the number stops prefix matches; e.g. for ID 12 the pattern
                // matches "ProduktID":12, or "ProduktID":12} but not "ProduktID":123.
                cmd.Parameters.AddWithValue("@pidPattern", "%\"ProduktID\":" + produktId + "[^0-9]%");
                cmd.Parameters.AddWithValue("@artNr", artikelNr ?? "");
                // Matches the article number as a complete quoted JSON value, so a partial article
                // number does not match.
                cmd.Parameters.AddWithValue("@artPattern", "%\"ArtikelNr\":\"" + artikelNr + "\"%");

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<Dokument>(r));
                return list;
            }

            /// <summary>
            /// Finds an invoice by number, matching "Rechnung" in DokumentTyp or in Titel and
            /// excluding rows where either field is "Rechnungskorrektur"; with several matches the
            /// highest Id wins.
            /// </summary>
            public async Task<Dokument?> GetRechnungByNrAsync(int nr)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND Nr = @nr
  AND (DokumentTyp = @typ OR Titel = @typ)
  AND ISNULL(DokumentTyp, '') <> @korrekturTyp
  AND ISNULL(Titel, '') <> @korrekturTyp
ORDER BY Id DESC;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@nr", nr);
                cmd.Parameters.AddWithValue("@typ", "Rechnung");
                cmd.Parameters.AddWithValue("@korrekturTyp", "Rechnungskorrektur");

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<Dokument>(r);

                return null;
            }

            /// <summary>Die Rechnung zu einer Bestellung, gesucht über die eBay-Bestellkennung oder die
            /// Bestellnummer; die Auswahl unter den Kandidaten trifft <c>RechnungZurBestellung</c>.</summary>
            public async Task<Dokument?> GetRechnungZuBestellungAsync(int ebayBestellungId, string? bestellNr)
            {
                // The order number is trimmed here and the column is trimmed in SQL, so
                // surrounding spaces on either side do not prevent a match.
                var nummer = (bestellNr ?? "").Trim();
                // With neither a positive eBay ID nor an order number there is nothing to search
                // for.
                if (ebayBestellungId <= 0 && nummer.Length == 0)
                    return null;

                var kandidaten = new List<Dokument>();
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT *
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND ((@ebay > 0 AND EbayOrderID = @ebay)
       OR (@nummer <> N'' AND LTRIM(RTRIM(ISNULL(OrderNumber, N''))) = @nummer));";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ebay", ebayBestellungId);
                cmd.Parameters.AddWithValue("@nummer", nummer);

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    kandidaten.Add(SqlModelMapper.Map<Dokument>(r));

                return SharedModels.Dokumente.RechnungZurBestellung.Waehle(kandidaten, ebayBestellungId, nummer);
            }

            /// <summary>
            /// Uses the passed company ID instead of the provider; if several rows share the
            /// number, whatever their type, the highest Id is returned.
            /// </summary>
            public async Task<Dokument?> FindByNrAsync(int firma_id, int nr)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Dokumente
WHERE firma_id = @firma_id AND Nr = @nr
ORDER BY Id DESC;";
                cmd.Parameters.AddWithValue("@firma_id", firma_id);
                cmd.Parameters.AddWithValue("@nr", nr);

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<Dokument>(r);

                return null;
            }

            /// <summary>
            /// Same as GetDokumentByIdAsync, but for an explicitly given company.
            /// </summary>
            public async Task<Dokument?> FindByIdAsync(int firma_id, int id)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Dokumente
WHERE firma_id = @firma_id AND Id = @id;";
                cmd.Parameters.AddWithValue("@firma_id", firma_id);
                cmd.Parameters.AddWithValue("@id", id);

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<Dokument>(r);

                return null;
            }

            /// <summary>
            /// Looks up by the external invoice number after trimming it; blank input returns null
            /// without a query, and among duplicates the highest Id wins.
            /// </summary>
            public async Task<Dokument?> FindByExterneRechnungsNrAsync(int firma_id, string externeRechnungsNr)
            {
                if (string.IsNullOrWhiteSpace(externeRechnungsNr))
                    return null;

                externeRechnungsNr = externeRechnungsNr.Trim();

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Dokumente
WHERE firma_id = @firma_id AND ExterneRechnungsNr = @ext
ORDER BY Id DESC;";
                cmd.Parameters.AddWithValue("@firma_id", firma_id);
                cmd.Parameters.AddWithValue("@ext", externeRechnungsNr);

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<Dokument>(r);

                return null;
            }

            /// <summary>
            /// Sets the e-mail flag and the server-side change time; Task.Run with an async lambda
            /// returns a task that completes only after the update, and no affected-row count is
            /// checked.
            /// </summary>
            public Task UpdateEmailAbgeschicktAsync(int iD, bool status)
            {
                return Task.Run(async () =>
                {
                    using var con = _connectionFactory();
                    await con.OpenAsync();

                    using var cmd = con.CreateCommand();
                    cmd.CommandText = @"
                    UPDATE dbo.Dokumente
                    SET EmailAbgeschickt = @status, Aenderungsdatum = GETDATE()
                    WHERE Id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", iD);
                    cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                    cmd.Parameters.AddWithValue("@status", status);

                    await cmd.ExecuteNonQueryAsync();
                });
            }

            /// <summary>
            /// Returns the position snapshots of one document; a missing row, NULL or blank JSON,
            /// and JSON that fails to deserialize all give an empty list instead of an exception.
            /// </summary>
            public async Task<List<DokumentPositionSnapshot>> GetDokumentPositionenByDokumentIdAsync(int id)
            {
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);
                // Must precede BuildPositionenDataExpression so the expression reflects the real
                // columns.
                await EnsureSnapshotColumnsKnownAsync(con).ConfigureAwait(false);

                var dataExpr = BuildPositionenDataExpression();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 " + dataExpr + @" AS PositionenData
FROM dbo.Dokumente
WHERE Id = @id AND firma_id = @firma_id;";

                // Typed Int parameters instead of AddWithValue.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();

                var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (scalar == null || scalar == DBNull.Value)
                    return new List<DokumentPositionSnapshot>();

                var json = Convert.ToString(scalar);
                if (string.IsNullOrWhiteSpace(json))
                    return new List<DokumentPositionSnapshot>();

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

            /// <summary>Letzte Verkäufe eines Produkts (nach Produkt-ID oder Artikelnummer) im Zeitraum,
            /// höchstens <paramref name="max"/> Preispunkte.</summary>
            public async Task<List<ProductPriceHistoryPointDto>> GetLetzteVerkaeufeFuerProduktAsync(
                int produktId,
                string? artikelNr,
                DateTime von,
                DateTime bis,
                int max)
            {
                // Collects price points from matching sales documents, newest first, stopping the
                // query early once max points have been read.
                var result = new List<ProductPriceHistoryPointDto>();
                var artikelNrTrim = artikelNr?.Trim();
                var hasArtikelNr = !string.IsNullOrWhiteSpace(artikelNrTrim);
                // At least one key is required; without a product ID and without an article number
                // nothing is searched.
                if (produktId <= 0 && !hasArtikelNr)
                    return result;
                // A non-positive max falls back to 12 points.
                if (max <= 0)
                    max = 12;

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);
                await EnsureSnapshotColumnsKnownAsync(con).ConfigureAwait(false);

                var dataExpr = BuildPositionenDataExpression();
                using var cmd = con.CreateCommand();

                // One @t parameter per sales type, e.g. three types give "@t0, @t1, @t2".
                var typen = ProduktVerkaufsPositionen.Belegtypen;
                var typParameter = string.Join(", ", typen.Select((_, i) => "@t" + i));

                // Die LIKE-Muster grenzen nur vor; die genaue Zuordnung der Positionen trifft
                // ProduktVerkaufsPositionen.AusBeleg.
                var artMuster = hasArtikelNr ? ProduktVerkaufsPositionen.LikeMusterArtikelNr(artikelNrTrim!) : null;
                // Three cases: no article number adds a false branch, so only the product ID can
                // match; an article number without a LIKE pattern adds a true branch, so every row
                // of matching type and date reaches AusBeleg; otherwise the LIKE pattern narrows
                // the rows.
                var artikelFall = !hasArtikelNr
                    ? "1 = 0"
                    : artMuster == null
                        ? "1 = 1"
                        : dataExpr + " LIKE @artMuster";

                // dataExpr is inserted into the SQL text several times, but it comes only from
                // BuildPositionenDataExpression and never from caller input.
                cmd.CommandText = $@"
SELECT *, {dataExpr} AS PositionenData
FROM dbo.Dokumente
WHERE firma_id = @firma_id
  AND Datum BETWEEN @von AND @bis
  AND DokumentTyp IN ({typParameter})
  AND ((@pid > 0 AND {dataExpr} LIKE @pidMuster) OR {artikelFall})
ORDER BY Datum DESC, Id DESC;";

                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                // The range is widened to whole days: @von is midnight of von's day, and @bis is
                // the day after bis.Date minus one tick.
                cmd.Parameters.AddWithValue("@von", von.Date);
                cmd.Parameters.AddWithValue("@bis", bis.Date.AddDays(1).AddTicks(-1));
                for (var i = 0; i < typen.Count; i++)
                    cmd.Parameters.AddWithValue("@t" + i, typen[i]);
                cmd.Parameters.AddWithValue("@pid", produktId);
                // The product pattern is bound even when produktId is zero or less; the @pid > 0
                // test in the SQL then disables that branch.
                cmd.Parameters.AddWithValue("@pidMuster", ProduktVerkaufsPositionen.LikeMusterProduktId(produktId));
                if (artMuster != null)
                    cmd.Parameters.AddWithValue("@artMuster", artMuster);

                // Abfrage abbrechen, sobald genug Preispunkte gelesen sind.
                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                var abgebrochen = false;
                try
                {
                    // Ordinal looked up once, before the loop, instead of per row.
                    var spalte = r.GetOrdinal("PositionenData");
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        var dokument = SqlModelMapper.Map<Dokument>(r);
                        var payload = r.IsDBNull(spalte) ? null : r.GetString(spalte);
                        // Documents without position data add no points and are skipped.
                        if (string.IsNullOrWhiteSpace(payload))
                            continue;
                        try
                        {
                            // A document whose JSON fails to deserialize is skipped rather than
                            // ending the whole search.
                            dokument.Positionen = JsonConvert.DeserializeObject<List<DokumentPositionSnapshot>>(payload);
                        }
                        catch
                        {
                            continue;
                        }

                        // One document can add several points, so the count can pass max, e.g. 10
                        // points plus 3 from the next document give 13.
                        result.AddRange(ProduktVerkaufsPositionen.AusBeleg(dokument, produktId, artikelNrTrim));
                        if (result.Count >= max)
                        {
                            abgebrochen = true;
                            // Cancel stops the server from streaming the remaining rows; an
                            // exception from it is ignored because the command may already be
                            // finished.
                            try { cmd.Cancel(); } catch { /* bereits beendet */ }
                            break;
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // After a cancel, closing the reader can throw; the exception filter
                        // swallows that only when the loop was stopped on purpose, so errors of a
                        // normal read still reach the caller.
                        await r.DisposeAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (abgebrochen)
                    {
                        // Nach dem Abbruch ist ein Fehler beim Schließen des Readers folgenlos.
                    }
                }

                // Trims any overshoot from the last document, e.g. 13 collected points with max 12
                // return the first 12.
                return result.Take(max).ToList();
            }

            /// <summary>
            /// Non-transactional payment insert: stamps company, user and creation time, inserts
            /// through the builder plan, stores the new key and mirrors the entry right away.
            /// </summary>
            public async Task<ZahlungseingangModel?> AddDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
            {
                if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

                var ctx = GetCtx();
                zahlung.FirmaId = ctx.firma_id;
                zahlung.UserId = ctx.UserId;

                if (zahlung.ErstelltAm <= DateTime.MinValue) zahlung.ErstelltAm = DateTime.Now;

                using var con = _connectionFactory();
                await con.OpenAsync();

                var plan = await _builder.BuildInsertAsync<ZahlungseingangModel>(con, TblZahlungen);

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, zahlung, ctx);

                object? newIdObj = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(zahlung, "id", Convert.ToInt32(newIdObj));

                // The mirror runs after the insert has been written; an exception from it reaches
                // the caller while the inserted row stays.
                if (_spiegel != null) await _spiegel.SpiegleAnlageAsync(zahlung);

                return zahlung;
            }

            /// <summary>
            /// Updates a payment row through the builder plan; unlike the insert, UserId is left as
            /// the caller set it.
            /// </summary>
            public async Task<ZahlungseingangModel?> UpdateDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
            {
                if (zahlung == null) throw new ArgumentNullException(nameof(zahlung));

                var ctx = GetCtx();
                zahlung.FirmaId = ctx.firma_id;

                // The key is read through the mapper by the property name "id"; a missing or
                // non-positive key throws before any connection opens.
                var id = Convert.ToInt32(SqlModelMapper.GetValue(zahlung, "id") ?? 0);
                if (id <= 0) throw new InvalidOperationException("Zahlungseingang hat keine gültige Id.");

                using var con = _connectionFactory();
                await con.OpenAsync();

                var plan = await _builder.BuildUpdateAsync<ZahlungseingangModel>(con, TblZahlungen, "id", "firma_id");

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, zahlung, ctx, idValue: id);

                // The affected-row count is not checked, and the mirror below runs even when no
                // row matched.
                await cmd.ExecuteNonQueryAsync();

                if (_spiegel != null) await _spiegel.SpiegleAenderungAsync(zahlung);

                return zahlung;
            }

            /// <summary>
            /// Deletes one payment of the current company and mirrors the deletion whether or not a
            /// row was actually removed.
            /// </summary>
            public async Task DeleteDokumentZahlungseingangAsync(int id)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"DELETE FROM dbo.[eingangbuch_Zahlungseingaenge] WHERE id=@id AND firma_id=@firma_id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                await cmd.ExecuteNonQueryAsync();

                if (_spiegel != null) await _spiegel.SpiegleLoeschungAsync(id);
            }

            /// <summary>
            /// Returns the payments of one document in a stable order, each with a display name of
            /// the user who recorded it.
            /// </summary>
            public async Task<ObservableCollection<ZahlungseingangModel>> GetDokumentZahlungseingaengeByDokumentIdAsync(int dokumentId)
            {
                var list = new List<ZahlungseingangModel>();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();

                // Sortierung (zahlungsdatum, id) ist eindeutig, auch bei gleichen Zahlungstagen.
                // ErfasstVon: Vorname + Nachname (sonst Benutzername) des Anlegers aus der Benutzerzuordnung;
                // der LEFT JOIN behält Zeilen ohne Zuordnung.
                cmd.CommandText = @"
SELECT z.*,
       COALESCE(
           NULLIF(LTRIM(RTRIM(CONCAT(ISNULL(fb.Vorname, N''), N' ', ISNULL(fb.Nachname, N'')))), N''),
           NULLIF(fb.Benutzername, N'')
       ) AS ErfasstVon
FROM dbo.[eingangbuch_Zahlungseingaenge] z
LEFT JOIN dbo.[Firmen_Benutzer] fb
    ON fb.user_id = z.userId
   AND fb.firma_id = z.firma_id
WHERE z.dokument_id=@id
  AND z.firma_id=@firma_id
ORDER BY zahlungsdatum ASC, id ASC;";
                cmd.Parameters.AddWithValue("@id", dokumentId);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));

                return new ObservableCollection<ZahlungseingangModel>(list);
            }

            /// <summary>
            /// Payments of all documents belonging to one customer, newest payment date first;
            /// payments without a document in the same company are not returned.
            /// </summary>
            public async Task<List<ZahlungseingangModel>> GetZahlungseingaengeByKundeIdAsync(int kundeId)
            {
                // Requires a logged-in user because the company comes from GetCtx here.
                var ctx = GetCtx();
                var list = new List<ZahlungseingangModel>();
                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);
                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT z.* FROM dbo.[eingangbuch_Zahlungseingaenge] z
INNER JOIN dbo.[Dokumente] d ON d.id = z.dokument_id AND d.firma_id = z.firma_id
WHERE z.firma_id = @firma_id AND d.KundeId = @kundeId
ORDER BY z.zahlungsdatum DESC;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@kundeId", kundeId);
                using var r2 = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r2.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r2));
                return list;
            }

            /// <summary>
            /// Looks up a payment by its external reference key as passed, without trimming; blank
            /// keys return null without a query.
            /// </summary>
            public async Task<ZahlungseingangModel?> GetZahlungseingangByExternalReferenceKeyAsync(string externalReferenceKey)
            {
                if (string.IsNullOrWhiteSpace(externalReferenceKey))
                    return null;

                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT TOP 1 z.*
FROM dbo.[eingangbuch_Zahlungseingaenge] z
WHERE z.firma_id=@firma
  AND z.external_reference_key=@key;";
                cmd.Parameters.AddWithValue("@firma", ctx.firma_id);
                cmd.Parameters.AddWithValue("@key", externalReferenceKey);

                using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                    return SqlModelMapper.Map<ZahlungseingangModel>(r);

                return null;
            }

            /// <summary>Alle Zahlungseingänge zu einem Bank-Umsatz: exakter Referenzschlüssel oder
            /// Schlüssel mit angehängtem Suffix (<c>schluessel:…</c>).</summary>
            public async Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungseingaengeZuBankUmsatzAsync(int bankTransaktionId)
            {
                var ctx = GetCtx();
                // The key format is owned by BankAbgleichZahlungsRegel, so the exact and the
                // suffixed forms stay consistent with how such rows are written.
                var schluessel = SharedModels.Buchhaltung.BankAbgleichZahlungsRegel.Referenzschluessel(bankTransaktionId);

                var list = new List<ZahlungseingangModel>();
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT z.*
FROM dbo.[eingangbuch_Zahlungseingaenge] z
WHERE z.firma_id=@firma
  AND (z.external_reference_key=@key OR z.external_reference_key LIKE @muster)
ORDER BY z.id ASC;";
                cmd.Parameters.AddWithValue("@firma", ctx.firma_id);
                cmd.Parameters.AddWithValue("@key", schluessel);
                cmd.Parameters.AddWithValue("@muster", schluessel + ":%");

                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));

                return list;
            }

            /// <summary>Legt je ID einen Parameter an und liefert die kommagetrennte Parameterliste
            /// für eine IN-Klausel.</summary>
            private static string BaueIdParameter(SqlCommand cmd, List<int> ids)
            {
                var parameter = new List<string>(ids.Count);
                for (var i = 0; i < ids.Count; i++)
                {
                    var name = "@id" + i.ToString(CultureInfo.InvariantCulture);
                    cmd.Parameters.AddWithValue(name, ids[i]);
                    parameter.Add(name);
                }

                return string.Join(",", parameter);
            }

            /// <summary>Höchstzahl der IDs je IN-Abfrage.</summary>
            public const int IdBlockGroesse = 1000;

            /// <summary>Ab dieser Belegzahl werden alle Zahlungszeilen der Firma gelesen und im Speicher
            /// gefiltert, statt blockweise IN-Abfragen zu bauen.</summary>
            public const int FirmenweitAb = 5000;

            /// <summary>Summe der Zahlungseingänge je Beleg.</summary>
            public async Task<Dictionary<int, decimal>> GetZahlungseingaengeSummenAsync(List<int> dokumentIds)
            {
                var result = new Dictionary<int, decimal>();
                // Null or empty input returns an empty result without a context check or
                // connection.
                if (dokumentIds == null || dokumentIds.Count == 0)
                    return result;

                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                await LeseSummenJeBelegAsync(con, ctx.firma_id, dokumentIds,
                    "SUM(betrag) AS summe",
                    r =>
                    {
                        // Columns are read by name, so the callback does not depend on the column
                        // order of the SELECT.
                        var id = r.GetInt32(r.GetOrdinal("dokument_id"));
                        var summe = r.GetDecimal(r.GetOrdinal("summe"));
                        result[id] = summe;
                    }).ConfigureAwait(false);

                return result;
            }

            /// <summary>Bezahlte Summe und Rechnungskorrekturen je Beleg getrennt: Zahlungen der Art
            /// "Rechnungskorrektur" zählen nicht als bezahlt, sondern mit umgekehrtem Vorzeichen als Korrektur.</summary>
            public async Task<Dictionary<int, ZahlungseingangAufteilung>> GetZahlungseingaengeAufteilungAsync(List<int> dokumentIds)
            {
                var result = new Dictionary<int, ZahlungseingangAufteilung>();
                if (dokumentIds == null || dokumentIds.Count == 0)
                    return result;

                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                await LeseSummenJeBelegAsync(con, ctx.firma_id, dokumentIds,
                    @"
       SUM(CASE WHEN zahlungsart = N'Rechnungskorrektur' THEN 0           ELSE betrag END) AS bezahlt,
       SUM(CASE WHEN zahlungsart = N'Rechnungskorrektur' THEN -betrag    ELSE 0      END) AS korrektur",
                    r =>
                    {
                        var id = r.GetInt32(r.GetOrdinal("dokument_id"));
                        // NULL sums become 0, so each requested document with payments gets two
                        // numeric values.
                        var bezahlt = r.IsDBNull(r.GetOrdinal("bezahlt"))
                            ? 0m : r.GetDecimal(r.GetOrdinal("bezahlt"));
                        var korrektur = r.IsDBNull(r.GetOrdinal("korrektur"))
                            ? 0m : r.GetDecimal(r.GetOrdinal("korrektur"));
                        result[id] = new ZahlungseingangAufteilung(bezahlt, korrektur);
                    }).ConfigureAwait(false);

                return result;
            }

            /// <summary>Summenspalten je Beleg: ab <see cref="FirmenweitAb"/> Belegen firmenweit gruppiert,
            /// sonst blockweise über IN-Abfragen.</summary>
            private static async Task LeseSummenJeBelegAsync(SqlConnection con, int firmaId,
                List<int> dokumentIds, string summenSpalten, Action<SqlDataReader> zeile)
            {
                // Duplicates are removed first, so the threshold counts distinct documents.
                var idsDistinct = dokumentIds.Distinct().ToList();
                if (idsDistinct.Count >= FirmenweitAb)
                {
                    // Firm-wide path: the grouped query covers every document with payments, and
                    // the set keeps only rows for requested IDs.
                    var gefragt = new HashSet<int>(idsDistinct);
                    using var alle = con.CreateCommand();
                    alle.CommandText = $@"
SELECT dokument_id, {summenSpalten}
FROM dbo.[{TblZahlungen}]
WHERE firma_id = @firma_id AND dokument_id IS NOT NULL
GROUP BY dokument_id;";
                    alle.Parameters.AddWithValue("@firma_id", firmaId);
                    using var r = await alle.ExecuteReaderAsync().ConfigureAwait(false);
                    var dokumentSpalte = r.GetOrdinal("dokument_id");
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        if (gefragt.Contains(r.GetInt32(dokumentSpalte)))
                            zeile(r);
                    }

                    return;
                }

                // Block path, e.g. 2,500 IDs give three queries of 1000, 1000 and 500 IDs on the
                // same connection, one after the other.
                foreach (var hunk in IdBloecke(idsDistinct))
                {
                    using var cmd = con.CreateCommand();
                    var parameter = BaueIdParameter(cmd, hunk);
                    cmd.CommandText = $@"
SELECT dokument_id, {summenSpalten}
FROM dbo.[{TblZahlungen}]
WHERE firma_id = @firma_id AND dokument_id IN ({parameter})
GROUP BY dokument_id;";
                    cmd.Parameters.AddWithValue("@firma_id", firmaId);
                    using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await r.ReadAsync().ConfigureAwait(false))
                        zeile(r);
                }
            }

            /// <summary>Eindeutige IDs in Blöcken zu höchstens <see cref="IdBlockGroesse"/>.</summary>
            public static IEnumerable<List<int>> IdBloecke(IEnumerable<int> ids) =>
                ids.Distinct().Chunk(IdBlockGroesse).Select(hunk => hunk.ToList());

            /// <summary>Zahlungseingänge je Beleg als gruppierte Abfrage.</summary>
            public async Task<Dictionary<int, List<ZahlungseingangModel>>> GetZahlungseingaengeZuDokumentenAsync(List<int> dokumentIds)
            {
                var result = new Dictionary<int, List<ZahlungseingangModel>>();
                if (dokumentIds == null || dokumentIds.Count == 0)
                    return result;

                // Non-positive IDs are dropped before the threshold is applied.
                var ids = dokumentIds.Where(id => id > 0).Distinct().ToList();
                if (ids.Count == 0)
                    return result;

                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                // Bei vielen Belegen alle Zahlungen der Firma lesen und im Speicher filtern.
                if (ids.Count >= FirmenweitAb)
                {
                    var gefragt = new HashSet<int>(ids);
                    using var alle = con.CreateCommand();
                    // id als zusätzliches Sortierkriterium für eine eindeutige Reihenfolge.
                    alle.CommandText = @"
SELECT z.*
FROM dbo.[eingangbuch_Zahlungseingaenge] z
WHERE z.firma_id = @firma_id AND z.dokument_id IS NOT NULL
ORDER BY z.dokument_id, z.zahlungsdatum, z.id;";
                    alle.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    using var r = await alle.ExecuteReaderAsync().ConfigureAwait(false);
                    var spalte = r.GetOrdinal("dokument_id");
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        // Rows of documents that were not requested are skipped; the dokument_id
                        // is converted from its raw value.
                        if (!r.IsDBNull(spalte) && gefragt.Contains(Convert.ToInt32(r.GetValue(spalte))))
                            Sortiere(r, result);
                    }
                    return result;
                }

                // Sonst blockweise mit parametrisierter IN-Liste.
                for (var start = 0; start < ids.Count; start += IdBlockGroesse)
                {
                    var hunk = ids.Skip(start).Take(IdBlockGroesse).ToList();
                    using var cmd = con.CreateCommand();
                    var parameter = BaueIdParameter(cmd, hunk);
                    cmd.CommandText = $@"
SELECT z.*
FROM dbo.[{TblZahlungen}] z
WHERE z.firma_id = @firma_id AND z.dokument_id IN ({parameter})
ORDER BY z.dokument_id, z.zahlungsdatum, z.id;";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                    while (await r.ReadAsync().ConfigureAwait(false))
                    {
                        Sortiere(r, result);
                    }
                }

                return result;
            }

            /// <summary>
            /// Maps one payment row and appends it to the list of its document, creating the list
            /// on first use; rows without a DokumentId are dropped.
            /// </summary>
            private static void Sortiere(SqlDataReader r, Dictionary<int, List<ZahlungseingangModel>> result)
            {
                var item = SqlModelMapper.Map<ZahlungseingangModel>(r);
                var did = item?.DokumentId;
                if (did == null) return;

                if (!result.TryGetValue(did.Value, out var list))
                    result[did.Value] = list = new List<ZahlungseingangModel>();
                list.Add(item!);
            }

            /// <summary>Zahlungseingänge zu Belegen eines Belegtyps im halboffenen Zeitraum
            /// <c>[von, bisExklusiv)</c>; stornierte Belege sind eingeschlossen.</summary>
            public async Task<List<ZahlungseingangModel>> GetZahlungseingaengeZuBelegartImZeitraumAsync(
                string dokumentTyp, DateTime von, DateTime bisExklusiv)
            {
                var list = new List<ZahlungseingangModel>();
                // A blank type returns an empty list without a context check or query.
                if (string.IsNullOrWhiteSpace(dokumentTyp))
                    return list;

                var ctx = GetCtx();

                using var con = _connectionFactory();
                await con.OpenAsync().ConfigureAwait(false);

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT z.*
FROM dbo.[eingangbuch_Zahlungseingaenge] z
INNER JOIN dbo.Dokumente d
    ON d.Id = z.dokument_id
   AND d.firma_id = z.firma_id
WHERE z.firma_id = @firma_id
  AND d.DokumentTyp = @typ
  AND z.zahlungsdatum >= @von AND z.zahlungsdatum < @bis
ORDER BY z.zahlungsdatum, z.id;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                cmd.Parameters.AddWithValue("@typ", dokumentTyp.Trim());
                cmd.Parameters.AddWithValue("@von", von);
                cmd.Parameters.AddWithValue("@bis", bisExklusiv);

                using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await r.ReadAsync().ConfigureAwait(false))
                    list.Add(SqlModelMapper.Map<ZahlungseingangModel>(r));
                return list;
            }

            /// <summary>
            /// Sets or clears the tracking number; null is stored as SQL NULL, and no affected-row
            /// count is checked.
            /// </summary>
            public async Task UpdateTrackingNummerAsync(int dokumentId, string? trackingNummer)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
UPDATE dbo.Dokumente
SET TrackingNummer = @tracking, Aenderungsdatum = GETDATE()
WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@tracking", (object?)trackingNummer ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", dokumentId);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                await cmd.ExecuteNonQueryAsync();
            }

            /// <summary>
            /// Writes the integer Status column, which is separate from the DokumentStatus text
            /// used elsewhere in this class.
            /// </summary>
            public async Task UpdateAuftragStatusAsync(int dokumentId, int neuerStatus)
            {
                using var con = _connectionFactory();
                await con.OpenAsync();

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
UPDATE dbo.Dokumente
SET Status = @status, Aenderungsdatum = GETDATE()
WHERE Id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@status", neuerStatus);
                cmd.Parameters.AddWithValue("@id", dokumentId);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

                await cmd.ExecuteNonQueryAsync();
            }
        }
}
