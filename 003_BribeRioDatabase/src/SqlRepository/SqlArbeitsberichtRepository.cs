// All reads and effects stay inside the active tenant.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.SharedModels.Arbeitsberichte;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Reads and writes work reports as a head row plus positions, QS details and notes, filtering
    /// every statement by the firm that AktiveFirma returns. Each public method opens its own
    /// connection from the factory and disposes it before returning. Writes that touch several
    /// tables run in one transaction, so either all of them take effect or none does.
    /// </summary>
    public sealed class SqlArbeitsberichtRepository : IArbeitsberichtRepository
    {
        /// <summary>
        /// Called once per operation. The connection it returns is opened, used and disposed inside
        /// that operation, so no connection is kept between calls.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read again on every operation through AktiveFirma rather than cached, so each call uses
        /// the firm that is active at the moment it is made.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid> _userIdProvider;

        /// <summary>
        /// All three delegates are required. A null argument fails here at construction instead of
        /// later at the first query.
        /// </summary>
        public SqlArbeitsberichtRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// An id of zero or below is answered with null in GetByKopfBedingungAsync without opening
        /// a connection.
        /// </summary>
        public Task<ArbeitsberichtAggregate?> GetByIdAsync(int id) =>
            GetByKopfBedingungAsync("a.id = @wert", id);

        public Task<ArbeitsberichtAggregate?> GetByQrTokenAsync(string qrToken)
        {
            // A blank or whitespace token returns null before the active firm is checked. Other
            // input is trimmed, so " ABC " and "ABC" find the same row.
            if (string.IsNullOrWhiteSpace(qrToken)) return Task.FromResult<ArbeitsberichtAggregate?>(null);
            return GetByKopfBedingungAsync("a.bericht_qr_token = @wert", qrToken.Trim());
        }

        public Task<ArbeitsberichtAggregate?> GetByNummerAsync(string nummer)
        {
            if (string.IsNullOrWhiteSpace(nummer)) return Task.FromResult<ArbeitsberichtAggregate?>(null);
            // The number is trimmed and upper-cased before the lookup, so " ar-7 " is searched as
            // "AR-7". This only matches rows whose stored number is itself upper case.
            return GetByKopfBedingungAsync("a.nummer = @wert", nummer.Trim().ToUpperInvariant());
        }

        public Task<ArbeitsberichtAggregate?> GetByLaufkarteIdAsync(int reparaturLaufkarteId) =>
            GetByKopfBedingungAsync("a.reparatur_laufkarte_id = @wert", reparaturLaufkarteId);

        /// <summary>
        /// Every filter part is sent as a parameter. A null part becomes NULL or an empty string,
        /// and the matching SQL clause then turns into a no-op.
        /// </summary>
        public async Task<IReadOnlyList<Arbeitsbericht>> SearchAsync(ArbeitsberichtFilter filter)
        {
            // A null filter is treated like a default filter, so the query still runs and is
            // limited only by the firm and the defaults of ArbeitsberichtFilter.
            filter ??= new ArbeitsberichtFilter();
            var firma = AktiveFirma();
            var result = new List<Arbeitsbericht>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // @von is inclusive and @bis is exclusive. With von 2024-01-01 and bis 2024-02-01,
            // January is matched and midnight of 1 February is not. Rows in status 2 or 3 sort
            // first, then by latest change, then by highest id. The text search checks the head
            // columns and, through EXISTS, the positions of the same report and firm.
            cmd.CommandText = @"
SELECT a.*
FROM dbo.arbeitsberichte a
WHERE a.firma_id = @firma
  AND (@status IS NULL OR a.status = @status)
  AND (@mitarbeiter IS NULL OR a.mitarbeiter_id = @mitarbeiter)
  AND (@von IS NULL OR a.erstellt_am_utc >= @von)
  AND (@bis IS NULL OR a.erstellt_am_utc < @bis)
  AND (@mit_erledigt = 1 OR a.status <> 4)
  AND (@suche = N'' OR a.nummer LIKE N'%' + @suche + N'%'
       OR a.titel LIKE N'%' + @suche + N'%'
       OR a.beschreibung LIKE N'%' + @suche + N'%'
       OR a.mitarbeiter_name_snapshot LIKE N'%' + @suche + N'%'
       OR a.durchgefuehrte_arbeiten LIKE N'%' + @suche + N'%'
       OR a.mangelbericht LIKE N'%' + @suche + N'%'
       OR EXISTS (SELECT 1 FROM dbo.arbeitsbericht_positionen p
                  WHERE p.firma_id = a.firma_id AND p.arbeitsbericht_id = a.id
                    AND (p.artikel_nr LIKE N'%' + @suche + N'%'
                         OR p.benennung LIKE N'%' + @suche + N'%'
                         OR p.anlage LIKE N'%' + @suche + N'%')))
ORDER BY CASE WHEN a.status IN (2, 3) THEN 0 ELSE 1 END,
         a.geaendert_am_utc DESC, a.id DESC;";
            cmd.Parameters.AddWithValue("@firma", firma);
            // The enum is cast to int so that it matches the numeric status column. A null Status
            // sends DBNull, which makes "@status IS NULL" true and drops the status filter.
            cmd.Parameters.AddWithValue("@status", filter.Status is null ? DBNull.Value : (int)filter.Status.Value);
            cmd.Parameters.AddWithValue("@mitarbeiter", filter.MitarbeiterId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@von", filter.VonUtc ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@bis", filter.BisUtc ?? (object)DBNull.Value);
            // The bool goes over as a bit. When it is false, the "@mit_erledigt = 1 OR a.status <>
            // 4" clause hides rows in status 4.
            cmd.Parameters.AddWithValue("@mit_erledigt", filter.ErledigteEinschliessen);
            // Null text becomes an empty string, which makes "@suche = N''" true and skips all
            // LIKE checks. Any % or _ in the text keeps its LIKE wildcard meaning.
            cmd.Parameters.AddWithValue("@suche", filter.Suchtext?.Trim() ?? string.Empty);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) result.Add(SqlModelMapper.Map<Arbeitsbericht>(reader));
            return result;
        }

        public Task<ArbeitsberichtAggregate> EnsureInitialAsync(ArbeitsberichtAnlage anlage) =>
            EnsureAsync("dbo.ArbeitsberichtEnsureInitial", anlage, null);

        public Task<ArbeitsberichtAggregate> EnsureForLaufkarteAsync(
            ArbeitsberichtAnlage anlage,
            int reparaturLaufkarteId) =>
            EnsureAsync("dbo.ArbeitsberichtEnsureForLaufkarte", anlage, reparaturLaufkarteId);

        public async Task SaveDraftAsync(ArbeitsberichtAggregate aggregate)
        {
            ArgumentNullException.ThrowIfNull(aggregate);
            ArgumentNullException.ThrowIfNull(aggregate.Kopf);
            var firma = AktiveFirma();
            // An id of zero or below means the head was never stored, so it cannot be updated. A
            // FirmaId of 0 is accepted as unset, while any other value must equal the active firm.
            if (aggregate.Kopf.Id <= 0 ||
                (aggregate.Kopf.FirmaId != 0 && aggregate.Kopf.FirmaId != firma))
                throw new InvalidOperationException("Der Arbeitsbericht gehört nicht zur aktiven Firma.");

            await using var con = _connectionFactory();
            await con.OpenAsync();
            // Head, positions, QS details and notes are written in this one transaction, so a
            // failure in any child step also undoes the head update.
            await using var tx = await con.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                await using var cmd = con.CreateCommand();
                cmd.Transaction = (SqlTransaction)tx;
                // Only rows in status 0, 1 or 3 can be saved, and a save moves 0 to 1. When
                // @row_version is NULL, the optimistic version check is skipped.
                cmd.CommandText = @"
UPDATE dbo.arbeitsberichte
SET status = CASE WHEN status = 0 THEN 1 ELSE status END,
    aktueller_bereich = @bereich,
    mangelbericht = @mangel, titel = @titel, beschreibung = @beschreibung,
    aufgetretene_probleme = @probleme,
    durchgefuehrte_arbeiten = @arbeiten,
    kundendienst_loesung = @loesung,
    mitarbeiter_id = @mitarbeiter,
    mitarbeiter_name_snapshot = @mitarbeiter_name,
    geaendert_am_utc = SYSUTCDATETIME()
WHERE id = @id AND firma_id = @firma AND status IN (0, 1, 3)
  AND (@row_version IS NULL OR row_version = @row_version);";
                KopfParameter(cmd, aggregate.Kopf, firma);
                // No row changed means the id is unknown, the row belongs to another firm, the
                // status is outside 0, 1 and 3, or the row version changed. All of these cases
                // surface as a concurrency error before any child table is touched.
                if (await cmd.ExecuteNonQueryAsync() != 1)
                    throw new System.Data.DBConcurrencyException(
                        "Der Arbeitsbericht wurde zwischenzeitlich geändert oder ist bereits abgeschlossen.");

                // Positions, then QS details, then notes. Each step runs on the same connection
                // and transaction as the head update.
                await ReplacePositionenAsync(con, (SqlTransaction)tx, aggregate, firma);
                await UpsertQsAsync(con, (SqlTransaction)tx, aggregate, firma);
                await ReplaceNotizenAsync(con, (SqlTransaction)tx, aggregate, firma);
                await tx.CommitAsync();
            }
            catch
            {
                // Any failure, including the concurrency exception above, rolls back the whole
                // transaction and rethrows the original exception.
                await tx.RollbackAsync();
                throw;
            }
        }

        public async Task<ArbeitsberichtAggregate> SubmitAsync(int arbeitsberichtId, ArbeitsberichtSubmit submit)
        {
            // The current head is loaded within the active firm so the submit rules can check it.
            // A missing or foreign report stops here, before any write.
            var aktuell = await GetByIdAsync(arbeitsberichtId) ??
                throw new InvalidOperationException("Arbeitsbericht wurde nicht gefunden.");
            // Runs before the connection below is opened, so a rejected submit writes nothing.
            ArbeitsberichtRegeln.ValidiereSubmit(aktuell.Kopf, submit);
            var firma = AktiveFirma();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "dbo.ArbeitsberichtSubmit";
            cmd.Parameters.AddWithValue("@firma_id", firma);
            cmd.Parameters.AddWithValue("@arbeitsbericht_id", arbeitsberichtId);
            // The result enum is sent as an int, and optional texts are trimmed with null turned
            // into an empty string. The procedure gets everything as one JSON string in
            // @payload_json.
            cmd.Parameters.AddWithValue("@payload_json", JsonConvert.SerializeObject(new
            {
                ergebnis = (int)submit.Ergebnis,
                durchgefuehrte_arbeiten = submit.DurchgefuehrteArbeiten.Trim(),
                kundendienst_loesung = submit.KundendienstLoesung?.Trim() ?? string.Empty,
                mangelbericht = submit.Mangelbericht?.Trim() ?? string.Empty,
                mitarbeiter_id = submit.MitarbeiterId,
                mitarbeiter_name = submit.MitarbeiterName?.Trim() ?? string.Empty
            }));
            // The procedure has to return a row with an "id" column. That id is then reloaded as a
            // full aggregate through a fresh lookup.
            return await GetRequiredAsync(await LeseKopfIdAsync(cmd));
        }

        public async Task MarkErledigtAsync(
            int arbeitsberichtId,
            int? rechnungDokumentId,
            int bueroBearbeiterId,
            string bueroBearbeiterName)
        {
            var firma = AktiveFirma();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Only status 2 or 3 can move to 4. Both the office completion time and the change
            // time are set from the database clock.
            cmd.CommandText = @"
UPDATE dbo.arbeitsberichte
SET status = 4, rechnung_dokument_id = @rechnung,
    buero_bearbeiter_id = @bearbeiter,
    buero_bearbeiter_name_snapshot = @name,
    buero_abgeschlossen_am_utc = SYSUTCDATETIME(),
    geaendert_am_utc = SYSUTCDATETIME()
WHERE id = @id AND firma_id = @firma AND status IN (2, 3);";
            cmd.Parameters.AddWithValue("@id", arbeitsberichtId);
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@rechnung", rechnungDokumentId ?? (object)DBNull.Value);
            // An id of zero or below is stored as NULL instead of as a number.
            cmd.Parameters.AddWithValue("@bearbeiter", bueroBearbeiterId > 0 ? bueroBearbeiterId : DBNull.Value);
            cmd.Parameters.AddWithValue("@name", bueroBearbeiterName?.Trim() ?? string.Empty);
            // No matched row covers an unknown id, another firm, or a status other than 2 or 3,
            // and all of these give the same error.
            if (await cmd.ExecuteNonQueryAsync() != 1)
                throw new InvalidOperationException("Nur ein eingereichter Arbeitsbericht der aktiven Firma kann abgeschlossen werden.");
        }

        public async Task ReopenAsync(
            int arbeitsberichtId,
            int bueroBearbeiterId,
            string bueroBearbeiterName,
            string grund)
        {
            // The reason is checked before the firm or the database, so a blank reason never
            // reaches SQL.
            if (string.IsNullOrWhiteSpace(grund))
                throw new ArgumentException("Für die Rückgabe an den Mitarbeiter ist ein Grund erforderlich.", nameof(grund));
            var firma = AktiveFirma();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            // The status reset and the reason note commit together. If the update matches no row,
            // the exception rolls back and no note is written.
            await using var tx = await con.BeginTransactionAsync();
            try
            {
                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = (SqlTransaction)tx;
                    // Moves status 2 or 4 back to 3 with result 2, and clears the office worker,
                    // office completion time and invoice link that MarkErledigtAsync set.
                    cmd.CommandText = @"
UPDATE dbo.arbeitsberichte
SET status = 3, ergebnis = 2,
    buero_bearbeiter_id = NULL, buero_bearbeiter_name_snapshot = N'',
    buero_abgeschlossen_am_utc = NULL, rechnung_dokument_id = NULL,
    geaendert_am_utc = SYSUTCDATETIME()
WHERE id = @id AND firma_id = @firma AND status IN (2, 4);";
                    cmd.Parameters.AddWithValue("@id", arbeitsberichtId);
                    cmd.Parameters.AddWithValue("@firma", firma);
                    if (await cmd.ExecuteNonQueryAsync() != 1)
                        throw new InvalidOperationException("Der Arbeitsbericht kann in diesem Zustand nicht zurückgegeben werden.");
                }

                await using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = (SqlTransaction)tx;
                    // The reason is stored as a note with area 4 and the database time, right
                    // after the status reset.
                    cmd.CommandText = @"
INSERT INTO dbo.arbeitsbericht_notizen
    (firma_id, arbeitsbericht_id, bereich, [text], ersteller_id, ersteller_name_snapshot, erstellt_am_utc)
VALUES (@firma, @id, 4, @text, @bearbeiter, @name, SYSUTCDATETIME());";
                    cmd.Parameters.AddWithValue("@firma", firma);
                    cmd.Parameters.AddWithValue("@id", arbeitsberichtId);
                    cmd.Parameters.AddWithValue("@text", grund.Trim());
                    cmd.Parameters.AddWithValue("@bearbeiter", bueroBearbeiterId > 0 ? bueroBearbeiterId : DBNull.Value);
                    cmd.Parameters.AddWithValue("@name", bueroBearbeiterName?.Trim() ?? string.Empty);
                    await cmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        public async Task UpdatePdfStatusAsync(
            int arbeitsberichtId,
            ArbeitsberichtPdfStatus status,
            string pfad,
            string fehler,
            DateTime? erstelltAmUtc)
        {
            var firma = AktiveFirma();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // No status guard is used here, so the PDF fields can be written in any report state
            // as long as id and firm match.
            cmd.CommandText = @"
UPDATE dbo.arbeitsberichte
SET pdf_status = @status, pdf_pfad = @pfad, pdf_fehler = @fehler,
    pdf_erstellt_am_utc = @erstellt, geaendert_am_utc = SYSUTCDATETIME()
WHERE id = @id AND firma_id = @firma;";
            cmd.Parameters.AddWithValue("@id", arbeitsberichtId);
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@status", (int)status);
            // Null path or error text is stored as an empty string, and a null creation time as
            // NULL.
            cmd.Parameters.AddWithValue("@pfad", pfad?.Trim() ?? string.Empty);
            cmd.Parameters.AddWithValue("@fehler", fehler?.Trim() ?? string.Empty);
            cmd.Parameters.AddWithValue("@erstellt", erstelltAmUtc ?? (object)DBNull.Value);
            if (await cmd.ExecuteNonQueryAsync() != 1)
                throw new InvalidOperationException("Der PDF-Status des Arbeitsberichts konnte nicht gespeichert werden.");
        }

        /// <summary>
        /// Checks the input, lets the named procedure create or find the head and return its id,
        /// fills blank head fields from the input, and reloads the full aggregate.
        /// </summary>
        private async Task<ArbeitsberichtAggregate> EnsureAsync(
            string procedure,
            ArbeitsberichtAnlage anlage,
            int? laufkarteId)
        {
            ArgumentNullException.ThrowIfNull(anlage);
            var firma = AktiveFirma();
            // ReparaturId must be positive. FirmaId 0 counts as unset, and any other value must
            // equal the active firm.
            if (anlage.ReparaturId <= 0 ||
                (anlage.FirmaId != 0 && anlage.FirmaId != firma))
                throw new InvalidOperationException("Die Arbeitsbericht-Anlage gehört nicht zur aktiven Firma.");
            if (string.IsNullOrWhiteSpace(anlage.BerichtQrToken))
                throw new InvalidOperationException("Für den Arbeitsbericht fehlt der QR-Token.");
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = procedure;
            cmd.Parameters.AddWithValue("@firma_id", firma);
            cmd.Parameters.AddWithValue("@reparatur_id", anlage.ReparaturId);
            // Only the run-card procedure gets this parameter. The initial procedure is called
            // without it.
            if (laufkarteId.HasValue) cmd.Parameters.AddWithValue("@reparatur_laufkarte_id", laufkarteId.Value);
            cmd.Parameters.AddWithValue("@bericht_qr_token", anlage.BerichtQrToken.Trim());
            // The positions snapshot goes to the procedure as one JSON array. An empty snapshot
            // becomes "[]".
            cmd.Parameters.AddWithValue("@positionen_json", PositionJson(anlage, firma));
            var id = await LeseKopfIdAsync(cmd);

            await using var fill = con.CreateCommand();
            // Only fills fields that are empty. A title of "   " is replaced by the input title,
            // while an existing "Pumpe" stays. mitarbeiter_id is set only while it is NULL. This
            // runs as its own statement after the procedure call, outside any transaction.
            fill.CommandText = @"
UPDATE dbo.arbeitsberichte
SET titel = CASE WHEN LTRIM(RTRIM(titel)) = N'' THEN @titel ELSE titel END,
    beschreibung = CASE WHEN LTRIM(RTRIM(beschreibung)) = N'' THEN @beschreibung ELSE beschreibung END,
    mitarbeiter_id = COALESCE(mitarbeiter_id, @mitarbeiter),
    mitarbeiter_name_snapshot = CASE WHEN LTRIM(RTRIM(mitarbeiter_name_snapshot)) = N'' THEN @mitarbeiter_name ELSE mitarbeiter_name_snapshot END
WHERE id = @id AND firma_id = @firma;";
            fill.Parameters.AddWithValue("@titel", anlage.Titel?.Trim() ?? string.Empty);
            fill.Parameters.AddWithValue("@beschreibung", anlage.Beschreibung?.Trim() ?? string.Empty);
            fill.Parameters.AddWithValue("@mitarbeiter", anlage.MitarbeiterId ?? (object)DBNull.Value);
            fill.Parameters.AddWithValue("@mitarbeiter_name", anlage.MitarbeiterNameSnapshot?.Trim() ?? string.Empty);
            fill.Parameters.AddWithValue("@id", id);
            fill.Parameters.AddWithValue("@firma", firma);
            await fill.ExecuteNonQueryAsync();
            return await GetRequiredAsync(id);
        }

        private async Task<ArbeitsberichtAggregate?> GetByKopfBedingungAsync(string bedingung, object wert)
        {
            // The firm is checked before the id test, so a missing firm throws even for an id such
            // as 0.
            var firma = AktiveFirma();
            if (wert is int eintrag && eintrag <= 0) return null;
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // TOP 1 returns a single id even if several rows match, and no ORDER BY sets which
            // one.
            cmd.CommandText = $"SELECT TOP 1 a.id FROM dbo.arbeitsberichte a WHERE a.firma_id = @firma AND {bedingung};";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@wert", wert);
            var roh = await cmd.ExecuteScalarAsync();
            // No row, or a NULL id, gives null. Otherwise the aggregate is loaded on the same,
            // still open connection.
            return roh is null or DBNull ? null : await LoadAggregateAsync(con, Convert.ToInt32(roh), firma);
        }

        /// <summary>
        /// Used after writes. A null result here means the id just written cannot be read back in
        /// the active firm.
        /// </summary>
        private async Task<ArbeitsberichtAggregate> GetRequiredAsync(int id) =>
            await GetByIdAsync(id) ??
            throw new InvalidOperationException("Der Arbeitsbericht konnte nach dem Speichern nicht geladen werden.");

        private static async Task<ArbeitsberichtAggregate> LoadAggregateAsync(
            SqlConnection con,
            int id,
            int firma)
        {
            Arbeitsbericht? kopf = null;
            // Each reader sits in its own block and is disposed before the next command runs. A
            // SqlConnection without MARS allows only one open reader at a time.
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM dbo.arbeitsberichte WHERE id = @id AND firma_id = @firma;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma", firma);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync()) kopf = SqlModelMapper.Map<Arbeitsbericht>(reader);
            }
            // A missing head stops loading before the child queries run. Callers such as
            // GetByKopfBedingungAsync pass this null on as "not found".
            if (kopf is null) return null!;

            var positionen = new List<ArbeitsberichtPosition>();
            await using (var cmd = con.CreateCommand())
            {
                // Ordered by position number, so the list keeps its numbering order on every load.
                // SaveDraftAsync writes back whatever order the list then has.
                cmd.CommandText = @"
SELECT * FROM dbo.arbeitsbericht_positionen
WHERE arbeitsbericht_id = @id AND firma_id = @firma
ORDER BY positions_nr;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma", firma);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync()) positionen.Add(SqlModelMapper.Map<ArbeitsberichtPosition>(reader));
            }

            ArbeitsberichtQsDetails? qs = null;
            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM dbo.arbeitsbericht_qs_details WHERE arbeitsbericht_id = @id AND firma_id = @firma;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma", firma);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync()) qs = SqlModelMapper.Map<ArbeitsberichtQsDetails>(reader);
            }

            var notizen = new List<ArbeitsberichtNotiz>();
            await using (var cmd = con.CreateCommand())
            {
                // Notes come in by creation time, and the id breaks ties between notes created at
                // the same moment.
                cmd.CommandText = @"
SELECT * FROM dbo.arbeitsbericht_notizen
WHERE arbeitsbericht_id = @id AND firma_id = @firma
ORDER BY erstellt_am_utc, id;";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@firma", firma);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync()) notizen.Add(SqlModelMapper.Map<ArbeitsberichtNotiz>(reader));
            }
            return new ArbeitsberichtAggregate
            {
                Kopf = kopf,
                Positionen = positionen,
                QsDetails = qs ?? new ArbeitsberichtQsDetails { FirmaId = firma, ArbeitsberichtId = id },
                Notizen = notizen
            };
        }

        /// <summary>
        /// Runs the command and reads "id" from its first row only. No row at all is an error, not
        /// zero.
        /// </summary>
        private static async Task<int> LeseKopfIdAsync(SqlCommand cmd)
        {
            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                throw new InvalidOperationException("Die Arbeitsbericht-Operation lieferte keinen Datensatz zurück.");
            return Convert.ToInt32(reader["id"]);
        }

        /// <summary>
        /// Turns the snapshot into snake_case objects for the procedure. firma_id comes from the
        /// active firm, not from the snapshot items.
        /// </summary>
        private static string PositionJson(ArbeitsberichtAnlage anlage, int firma) =>
            JsonConvert.SerializeObject(anlage.PositionenSnapshot.Select(p => new
            {
                firma_id = firma,
                positions_nr = p.PositionsNr,
                produkt_id = p.ProduktId,
                artikel_nr = p.ArtikelNr,
                benennung = p.Benennung,
                menge = p.Menge,
                einheit = p.Einheit,
                hauptlager = p.Hauptlager,
                hauptlagerplatz = p.Hauptlagerplatz,
                anlage = p.Anlage,
                charge = p.Charge,
                tracking = p.Tracking,
                urspruenglicher_artikel = p.UrspruenglicherArtikel
            }));

        /// <summary>
        /// Fills the parameters of the draft UPDATE. Null texts become empty strings, and a null
        /// MitarbeiterId becomes NULL.
        /// </summary>
        private static void KopfParameter(SqlCommand cmd, Arbeitsbericht kopf, int firma)
        {
            cmd.Parameters.AddWithValue("@id", kopf.Id);
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@bereich", kopf.AktuellerBereichWert);
            cmd.Parameters.AddWithValue("@mangel", kopf.Mangelbericht ?? string.Empty);
            cmd.Parameters.AddWithValue("@titel", kopf.Titel ?? string.Empty);
            cmd.Parameters.AddWithValue("@beschreibung", kopf.Beschreibung ?? string.Empty);
            cmd.Parameters.AddWithValue("@probleme", kopf.AufgetreteneProbleme ?? string.Empty);
            cmd.Parameters.AddWithValue("@arbeiten", kopf.DurchgefuehrteArbeiten ?? string.Empty);
            cmd.Parameters.AddWithValue("@loesung", kopf.KundendienstLoesung ?? string.Empty);
            cmd.Parameters.AddWithValue("@mitarbeiter", kopf.MitarbeiterId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@mitarbeiter_name", kopf.MitarbeiterNameSnapshot ?? string.Empty);
            // The parameter is typed as Timestamp so it compares with the rowversion column. A
            // RowVersion of 0 or below sends NULL, which turns the version check off.
            cmd.Parameters.Add("@row_version", System.Data.SqlDbType.Timestamp).Value =
                kopf.RowVersion > 0 ? RowVersionBytes(kopf.RowVersion) : (object)DBNull.Value;
        }

        /// <summary>
        /// Rowversion values are 8 bytes in big-endian order. For example, 1 becomes 00 00 00 00 00
        /// 00 00 01, which matches the stored value byte for byte.
        /// </summary>
        private static byte[] RowVersionBytes(long value)
        {
            var bytes = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(bytes, value);
            return bytes;
        }

        private static async Task ReplacePositionenAsync(
            SqlConnection con,
            SqlTransaction tx,
            ArbeitsberichtAggregate aggregate,
            int firma)
        {
            // All stored positions are deleted first and then rebuilt from the aggregate, so a
            // position missing from the list is gone after commit.
            await using (var delete = con.CreateCommand())
            {
                delete.Transaction = tx;
                delete.CommandText = "DELETE FROM dbo.arbeitsbericht_positionen WHERE firma_id = @firma AND arbeitsbericht_id = @id;";
                delete.Parameters.AddWithValue("@firma", firma);
                delete.Parameters.AddWithValue("@id", aggregate.Kopf.Id);
                await delete.ExecuteNonQueryAsync();
            }

            // One INSERT per position. An empty list leaves the report with no positions.
            foreach (var position in aggregate.Positionen)
            {
                await using var insert = con.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = @"
INSERT INTO dbo.arbeitsbericht_positionen
 (firma_id, arbeitsbericht_id, positions_nr, produkt_id, artikel_nr, benennung, menge, einheit,
  hauptlager, hauptlagerplatz, anlage, charge, tracking, urspruenglicher_artikel)
VALUES (@firma, @bericht, @nr, @produkt, @artikel, @name, @menge, @einheit,
        @lager, @platz, @anlage, @charge, @tracking, @ursprung);";
                insert.Parameters.AddWithValue("@firma", firma);
                insert.Parameters.AddWithValue("@bericht", aggregate.Kopf.Id);
                insert.Parameters.AddWithValue("@nr", position.PositionsNr);
                // A null product id is written as NULL, while null texts become empty strings.
                insert.Parameters.AddWithValue("@produkt", position.ProduktId ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("@artikel", position.ArtikelNr ?? string.Empty);
                insert.Parameters.AddWithValue("@name", position.Benennung ?? string.Empty);
                insert.Parameters.AddWithValue("@menge", position.Menge);
                insert.Parameters.AddWithValue("@einheit", position.Einheit ?? string.Empty);
                insert.Parameters.AddWithValue("@lager", position.Hauptlager ?? string.Empty);
                insert.Parameters.AddWithValue("@platz", position.Hauptlagerplatz ?? string.Empty);
                insert.Parameters.AddWithValue("@anlage", position.Anlage ?? string.Empty);
                insert.Parameters.AddWithValue("@charge", position.Charge ?? string.Empty);
                insert.Parameters.AddWithValue("@tracking", position.Tracking ?? string.Empty);
                insert.Parameters.AddWithValue("@ursprung", position.UrspruenglicherArtikel ?? string.Empty);
                await insert.ExecuteNonQueryAsync();
            }
        }

        private static async Task UpsertQsAsync(
            SqlConnection con,
            SqlTransaction tx,
            ArbeitsberichtAggregate aggregate,
            int firma)
        {
            // A null QsDetails is saved as a blank record, with empty strings and NULLs, instead
            // of being skipped.
            var qs = aggregate.QsDetails ?? new ArbeitsberichtQsDetails();
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // UPDATE first, and INSERT only if no row was changed. This keeps at most one QS row
            // per report and firm within this transaction.
            cmd.CommandText = @"
UPDATE dbo.arbeitsbericht_qs_details
SET qs_bearbeiter_id=@bearbeiter, qs_bearbeiter_name_snapshot=@name,
    ursache_betroffener=@ursache, fehlerauftreten=@fehler,
    ruecklieferung_art=@rueck, vorgehensweise=@vorgehen,
    kostenzuordnung=@kosten, herstelldatum=@herstellung, obsoledatum=@obsolet,
    qs_bemerkung=@bemerkung, kundendienst_loesung=@loesung
WHERE firma_id=@firma AND arbeitsbericht_id=@bericht;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.arbeitsbericht_qs_details
      (firma_id, arbeitsbericht_id, qs_bearbeiter_id, qs_bearbeiter_name_snapshot,
       ursache_betroffener, fehlerauftreten, ruecklieferung_art, vorgehensweise,
       kostenzuordnung, herstelldatum, obsoledatum, qs_bemerkung, kundendienst_loesung)
    VALUES (@firma,@bericht,@bearbeiter,@name,@ursache,@fehler,@rueck,@vorgehen,
            @kosten,@herstellung,@obsolet,@bemerkung,@loesung);";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@bericht", aggregate.Kopf.Id);
            cmd.Parameters.AddWithValue("@bearbeiter", qs.QsBearbeiterId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@name", qs.QsBearbeiterNameSnapshot ?? string.Empty);
            cmd.Parameters.AddWithValue("@ursache", qs.UrsacheBetroffener ?? string.Empty);
            cmd.Parameters.AddWithValue("@fehler", qs.Fehlerauftreten ?? string.Empty);
            cmd.Parameters.AddWithValue("@rueck", qs.RuecklieferungArt ?? string.Empty);
            cmd.Parameters.AddWithValue("@vorgehen", qs.Vorgehensweise ?? string.Empty);
            cmd.Parameters.AddWithValue("@kosten", qs.Kostenzuordnung ?? string.Empty);
            cmd.Parameters.AddWithValue("@herstellung", qs.Herstelldatum ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@obsolet", qs.Obsoledatum ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@bemerkung", qs.QsBemerkung ?? string.Empty);
            cmd.Parameters.AddWithValue("@loesung", qs.KundendienstLoesung ?? string.Empty);
            await cmd.ExecuteNonQueryAsync();
        }

        private static async Task ReplaceNotizenAsync(
            SqlConnection con,
            SqlTransaction tx,
            ArbeitsberichtAggregate aggregate,
            int firma)
        {
            // Like positions, all stored notes are deleted and rebuilt from the aggregate.
            await using (var delete = con.CreateCommand())
            {
                delete.Transaction = tx;
                delete.CommandText = "DELETE FROM dbo.arbeitsbericht_notizen WHERE firma_id = @firma AND arbeitsbericht_id = @id;";
                delete.Parameters.AddWithValue("@firma", firma);
                delete.Parameters.AddWithValue("@id", aggregate.Kopf.Id);
                await delete.ExecuteNonQueryAsync();
            }
            // Notes with blank text are left out of the insert, so after the delete above they are
            // removed for good.
            foreach (var notiz in aggregate.Notizen.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
            {
                await using var insert = con.CreateCommand();
                insert.Transaction = tx;
                insert.CommandText = @"
INSERT INTO dbo.arbeitsbericht_notizen
 (firma_id, arbeitsbericht_id, bereich, [text], ersteller_id, ersteller_name_snapshot, erstellt_am_utc)
VALUES (@firma,@bericht,@bereich,@text,@ersteller,@name,@erstellt);";
                insert.Parameters.AddWithValue("@firma", firma);
                insert.Parameters.AddWithValue("@bericht", aggregate.Kopf.Id);
                insert.Parameters.AddWithValue("@bereich", notiz.BereichWert);
                insert.Parameters.AddWithValue("@text", notiz.Text.Trim());
                insert.Parameters.AddWithValue("@ersteller", notiz.ErstellerId ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("@name", notiz.ErstellerNameSnapshot ?? string.Empty);
                // A note without a creation time gets the current UTC time. Existing notes keep
                // their time only if the aggregate still carries it.
                insert.Parameters.AddWithValue("@erstellt", notiz.ErstelltAmUtc == default ? DateTime.UtcNow : notiz.ErstelltAmUtc);
                await insert.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Every public operation goes through here before it queries, so an empty or invalid
        /// tenant stops work before any connection opens.
        /// </summary>
        private int AktiveFirma()
        {
            _ = _userIdProvider();
            var firma = _firmaIdProvider();
            // Zero or negative ids mean no firm is selected.
            if (firma <= 0)
                throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
            return firma;
        }
    }
}
