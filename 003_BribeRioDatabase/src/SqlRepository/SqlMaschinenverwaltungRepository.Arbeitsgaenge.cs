/*
 * Saves and reads work-plan template positions, order work steps, their time bookings and terminal
 * activity times for the current firm as part of the repository class. The SQL written out here
 * opens its own connection from _connectionFactory and filters by the firma_id that
 * _firmaIdProvider returns. Other methods hand the work to shared helpers such as QueryListAsync,
 * InsertEntityAsync and UpdateEntityAsync. Saving a template first stores its master data and then
 * replaces all of its positions. Starting a terminal activity is guarded twice: a repeated request
 * returns the earlier row, and a second open entry of the same kind is refused.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System.Data;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository : IMaschinenverwaltungRepository
    {
        // Vorlage + Positionen speichern (ersetzt bestehende Positionen der Vorlage).
        public async Task SaveArbeitsplanVorlageKomplettAsync(
            ArbeitsplanVorlage vorlage, IEnumerable<ArbeitsplanVorlagePosition> positionen)
        {
            // 1. Stammdaten speichern
            ArbeitsplanVorlage saved = vorlage.Id > 0
                ? await UpdateArbeitsplanVorlageAsync(vorlage)
                : await AddArbeitsplanVorlageAsync(vorlage);

            // The scope is created after the master data is saved, so saved.Id is already known.
            // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below.
            // Without it the transaction would not carry across await continuations, and disposing
            // the scope on another thread would throw.
            using var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled);

            // 2. Positionen der Vorlage löschen
            using (SqlConnection con = _connectionFactory())
            {
                await con.OpenAsync();
                using SqlCommand cmd = con.CreateCommand();
                // The delete and the reinserts below run in one ambient transaction. A failure
                // partway through rolls back the delete and any inserts already made.
                cmd.CommandText = "DELETE FROM dbo.MV_ArbeitsplanVorlagePositionen WHERE vorlage_id = @id AND firma_id = @firma_id;";
                // For a new template, saved.Id is the id that AddArbeitsplanVorlageAsync returned,
                // so the delete finds nothing and only the inserts take effect.
                cmd.Parameters.AddWithValue("@id", saved.Id);
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
                await cmd.ExecuteNonQueryAsync();
            }

            // 3. Positionen neu einfügen
            foreach (ArbeitsplanVorlagePosition p in positionen)
            {
                // Resetting Id makes every incoming position count as a new row, even one loaded
                // earlier with its own id. The caller's objects are changed in place.
                p.Id = 0;
                p.VorlageId = saved.Id;
                p.Firma_Id = _firmaIdProvider.Invoke();
                await InsertEntityAsync(p, "MV_ArbeitsplanVorlagePositionen");
            }
            // If any step above throws, Complete is never reached and disposing the scope rolls
            // the work back.
            scope.Complete();
        }

        #region Arbeitsgänge

        /// <summary>
        /// The rows are sorted in memory after the query: first by SortOrder, then by AgNummer. For
        /// example, two steps with SortOrder 1 and AgNummer 20 and 10 come back as 10 first, then
        /// 20.
        /// </summary>
        public async Task<List<AuftragArbeitsgang>> GetArbeitsgaengeByReparaturAsync(int reparaturId)
            => (await QueryListAsync<AuftragArbeitsgang>(
                    "MV_AuftragArbeitsgaenge", "reparatur_id", reparaturId))
                .OrderBy(g => g.SortOrder).ThenBy(g => g.AgNummer).ToList();

        public async Task<AuftragArbeitsgang?> GetArbeitsgangByIdAsync(int id)
            => await QueryByIdAsync<AuftragArbeitsgang>(
                    "MV_AuftragArbeitsgaenge", id);

        public async Task<AuftragArbeitsgang?> GetArbeitsgangByTokenAsync(string qrToken)
        {
            // A null or blank token returns null before any connection is opened.
            if (string.IsNullOrWhiteSpace(qrToken)) return null;
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            // The query has no ORDER BY, so if several rows share one token, the row returned is
            // whichever the server reads first.
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.MV_AuftragArbeitsgaenge WHERE firma_id = @firma_id AND qr_token = @token;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            cmd.Parameters.AddWithValue("@token", qrToken);
            using SqlDataReader r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<AuftragArbeitsgang>(r) : null;
        }

        public async Task<AuftragArbeitsgang> AddArbeitsgangAsync(AuftragArbeitsgang g)
        {
            // Both stamps use local time, taken by two separate calls to Now.
            g.ErstelltAm = DateTime.Now;
            g.GeaendertAm = DateTime.Now;
            return await InsertEntityAsync(g, "MV_AuftragArbeitsgaenge");
        }

        public async Task<AuftragArbeitsgang> UpdateArbeitsgangAsync(AuftragArbeitsgang g)
        {
            g.GeaendertAm = DateTime.Now;
            return await UpdateEntityAsync(g, "MV_AuftragArbeitsgaenge");
        }

        public async Task DeleteArbeitsgangAsync(int id)
        {
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            // Both statements run as one batch and share @id. The time entries of the work step
            // are removed before the step row itself, and each delete is limited to the current
            // firm.
            cmd.CommandText = "DELETE FROM dbo.MV_ArbeitsgangZeiten WHERE arbeitsgang_id = @id AND firma_id = @firma_id;\r\nDELETE FROM dbo.MV_AuftragArbeitsgaenge WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            await cmd.ExecuteNonQueryAsync();
        }

        // ==================== ArbeitsgangZeiten ====================

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByReparaturAsync(int reparaturId)
            => (await QueryListAsync<ArbeitsgangZeit>(
                    "MV_ArbeitsgangZeiten", "reparatur_id", reparaturId))
                .OrderBy(z => z.Start).ToList();

        /// <summary>
        /// The entries are sorted by Start in memory, in the same way as the lookup by repair.
        /// </summary>
        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByArbeitsgangAsync(int arbeitsgangId)
            => (await QueryListAsync<ArbeitsgangZeit>(
                    "MV_ArbeitsgangZeiten", "arbeitsgang_id", arbeitsgangId))
                .OrderBy(z => z.Start).ToList();

        public async Task<List<ArbeitsgangZeit>> GetOffeneArbeitsgangZeitenAsync(int? mitarbeiterId = null)
        {
            var list = new List<ArbeitsgangZeit>();
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = mitarbeiterId.HasValue
                ? "SELECT * FROM dbo.MV_ArbeitsgangZeiten WHERE firma_id = @firma_id AND ende_zeit IS NULL AND mitarbeiter_id = @ma_id ORDER BY start_zeit;"
                : "SELECT * FROM dbo.MV_ArbeitsgangZeiten WHERE firma_id = @firma_id AND ende_zeit IS NULL ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            if (mitarbeiterId.HasValue)
                cmd.Parameters.AddWithValue("@ma_id", mitarbeiterId.Value);
            using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ArbeitsgangZeit>(r));
            return list;
        }

        /// <summary>
        /// Gibt ALLE offenen UND geschlossenen ArbeitsgangZeiten eines Mitarbeiters
        /// zurück, deren Start-Zeit seit dem UTC-Zeitstempel liegt.
        /// </summary>
        public async Task<List<ArbeitsgangZeit>> GetLetzteArbeitsgangZeitenByMitarbeiterAsync(
            int mitarbeiterId, DateTime seitUtc)
        {
            var list = new List<ArbeitsgangZeit>();
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            // The lower bound is inclusive, and seitUtc is passed on without any conversion of its
            // Kind.
            cmd.CommandText = "SELECT * FROM dbo.MV_ArbeitsgangZeiten WHERE firma_id = @firma_id AND mitarbeiter_id = @ma_id AND start_zeit >= @seit ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            cmd.Parameters.AddWithValue("@ma_id", mitarbeiterId);
            cmd.Parameters.AddWithValue("@seit", seitUtc);
            using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ArbeitsgangZeit>(r));
            return list;
        }

        public async Task<List<ArbeitsgangZeit>> GetArbeitsgangZeitenByRangeAsync(DateTime vonUtc, DateTime bisUtc)
        {
            var list = new List<ArbeitsgangZeit>();
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            // The range is half-open and looks only at start_zeit. With von 08:00 and bis 12:00,
            // an entry starting at 08:00 is included and one starting at 12:00 is not. An entry
            // that began at 07:30 is left out even if it runs into the window.
            cmd.CommandText = "SELECT * FROM dbo.MV_ArbeitsgangZeiten WHERE firma_id = @firma_id AND start_zeit >= @von AND start_zeit < @bis ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            cmd.Parameters.AddWithValue("@von", vonUtc);
            cmd.Parameters.AddWithValue("@bis", bisUtc);
            using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ArbeitsgangZeit>(r));
            return list;
        }

        public async Task<List<ReparaturArbeitszeit>> GetReparaturArbeitszeitenByRangeAsync(
            DateTime von, DateTime bis)
        {
            var list = new List<ReparaturArbeitszeit>();
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            // The comparison is by date only and includes both ends. Both parameters lose their
            // time through .Date, and CAST drops the time of datum. So von on day 1 at 14:00 and
            // bis on day 3 at 09:00 return every row from day 1 through day 3.
            cmd.CommandText = "SELECT * FROM dbo.MV_ReparaturArbeitszeiten WHERE firma_id = @firma_id AND CAST(datum AS DATE) BETWEEN @von AND @bis ORDER BY datum;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            cmd.Parameters.AddWithValue("@von", von.Date);
            cmd.Parameters.AddWithValue("@bis", bis.Date);
            using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ReparaturArbeitszeit>(r));
            return list;
        }

        public async Task<ArbeitsgangZeit> AddArbeitsgangZeitAsync(ArbeitsgangZeit z)
        {
            // The creation stamp is in UTC, unlike AddArbeitsgangAsync.
            z.ErstelltAm = DateTime.UtcNow;
            try
            {
                return await InsertEntityAsync(z, "MV_ArbeitsgangZeiten");
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                // Eindeutigkeitsverletzung: bereits offene Zeit desselben Arbeitsgangs
                // und derselben Phase zurückgeben, sonst Fehler weiterreichen.
                var vorhandene = await GetOffeneArbeitsgangZeitenAsync(z.MitarbeiterId);
                // The lookup goes through the open entries of z.MitarbeiterId and takes the first
                // one with the same ArbeitsgangId and Phase.
                var offen = vorhandene.FirstOrDefault(x =>
                    x.ArbeitsgangId == z.ArbeitsgangId && x.Phase == z.Phase);
                if (offen != null) return offen;
                // A bare throw passes the original SqlException on with its stack intact.
                throw;
            }
        }

        public async Task<ArbeitsgangZeit> UpdateArbeitsgangZeitAsync(ArbeitsgangZeit z)
            => await UpdateEntityAsync(z, "MV_ArbeitsgangZeiten");

        // ==================== Terminal-Tätigkeitszeiten ====================

        public async Task<List<TerminalTaetigkeitsZeit>> GetOffeneTerminalTaetigkeitsZeitenAsync(
            int? mitarbeiterId = null)
        {
            var list = new List<TerminalTaetigkeitsZeit>();
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = mitarbeiterId.HasValue
                ? "SELECT * FROM dbo.MV_TerminalTaetigkeitsZeiten\r\n                    WHERE firma_id = @firma_id AND mitarbeiter_id = @ma_id AND ende_zeit IS NULL\r\n                    ORDER BY start_zeit;"
                : "SELECT * FROM dbo.MV_TerminalTaetigkeitsZeiten\r\n                    WHERE firma_id = @firma_id AND ende_zeit IS NULL\r\n                    ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            if (mitarbeiterId.HasValue)
                cmd.Parameters.AddWithValue("@ma_id", mitarbeiterId.Value);

            using SqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader));
            return list;
        }

        public async Task<List<TerminalTaetigkeitsZeit>> GetTerminalTaetigkeitsZeitenByRangeAsync(
            DateTime vonUtc, DateTime bisUtc)
        {
            var list = new List<TerminalTaetigkeitsZeit>();
            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlCommand cmd = con.CreateCommand();
            // This is an overlap test, not a start-time test. With von 08:00 and bis 12:00, an
            // entry from 07:00 to 09:00 is included, one from 07:00 to 08:00 is not because its
            // end is not after von, and an entry still open since 06:00 is included.
            cmd.CommandText = "SELECT * FROM dbo.MV_TerminalTaetigkeitsZeiten\r\nWHERE firma_id = @firma_id\r\n  AND start_zeit < @bis\r\n  AND (ende_zeit IS NULL OR ende_zeit > @von)\r\nORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
            cmd.Parameters.AddWithValue("@von", vonUtc);
            cmd.Parameters.AddWithValue("@bis", bisUtc);

            using SqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader));
            return list;
        }

        public async Task<TerminalTaetigkeitsZeit> StarteTerminalTaetigkeitsZeitAsync(
            TerminalTaetigkeitsZeit zeit)
        {
            if (zeit == null)
                throw new ArgumentNullException(nameof(zeit));
            // All three checks run before any database work: MitarbeiterId must be positive,
            // StartRequestId must not be empty, and VorgangCode must not be blank.
            if (zeit.MitarbeiterId <= 0 ||
                zeit.StartRequestId == Guid.Empty ||
                string.IsNullOrWhiteSpace(zeit.VorgangCode))
            {
                throw new ArgumentException("Die Terminal-Tätigkeit ist unvollständig.", nameof(zeit));
            }

            int firmaId = _firmaIdProvider.Invoke();
            // A firm id of zero or less stops the start before any data is touched.
            if (firmaId <= 0)
                throw new InvalidOperationException("Keine Firma fuer die Terminal-Tätigkeit gesetzt.");

            zeit.Firma_Id = firmaId;
            // Start is passed through AlsUtc. ErstelltAm and GeaendertAm fall back to that result
            // when they still hold default(DateTime).
            zeit.Start = AlsUtc(zeit.Start);
            zeit.ErstelltAm = AlsUtc(zeit.ErstelltAm == default ? zeit.Start : zeit.ErstelltAm);
            zeit.GeaendertAm = AlsUtc(zeit.GeaendertAm == default ? zeit.Start : zeit.GeaendertAm);

            using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            using SqlTransaction tx = con.BeginTransaction();

            // This check makes repeats harmless. If a row with the same start_request_id already
            // exists, the transaction is committed and that row is returned, so a retried start
            // request never creates a second entry.
            var vorhandene = await LadeTerminalTaetigkeitNachRequestAsync(
                con,
                tx,
                firmaId,
                "start_request_id",
                zeit.StartRequestId);
            if (vorhandene != null)
            {
                tx.Commit();
                return vorhandene;
            }

            using (SqlCommand offenCmd = con.CreateCommand())
            {
                offenCmd.Transaction = tx;
                // UPDLOCK with HOLDLOCK keeps a range lock on the matching rows until commit. A
                // parallel start for the same employee and buchungsart waits at this SELECT until
                // the first one finishes, then sees its open row and throws.
                offenCmd.CommandText = "SELECT TOP 1 id\r\nFROM dbo.MV_TerminalTaetigkeitsZeiten WITH (UPDLOCK, HOLDLOCK)\r\nWHERE firma_id = @firma_id\r\n  AND mitarbeiter_id = @mitarbeiter_id\r\n  AND buchungsart = @buchungsart\r\n  AND ende_zeit IS NULL;";
                offenCmd.Parameters.AddWithValue("@firma_id", firmaId);
                offenCmd.Parameters.AddWithValue("@mitarbeiter_id", zeit.MitarbeiterId);
                offenCmd.Parameters.AddWithValue("@buchungsart", (int)zeit.Buchungsart);
                // On this throw the transaction is never committed, and disposing the
                // SqlTransaction rolls it back.
                if (await offenCmd.ExecuteScalarAsync() != null)
                    throw new InvalidOperationException("Es laeuft bereits eine ungeplante Arbeit.");
            }

            TerminalTaetigkeitsZeit? eingefuegt = null;
            // The insert command reuses the name offenCmd inside its own block.
            using (SqlCommand offenCmd = con.CreateCommand())
            {
                offenCmd.Transaction = tx;
                // OUTPUT INSERTED.* returns the stored row, including its generated id.
                // stop_request_id and ende_zeit are written as NULL, so the entry starts open and
                // the check above will catch it for the next start.
                offenCmd.CommandText = "INSERT INTO dbo.MV_TerminalTaetigkeitsZeiten\r\n    (firma_id, mitarbeiter_id, mitarbeiter_name, buchungsart, vorgang_code, bezeichnung,\r\n     reparatur_id, sammel_session_id, start_request_id, stop_request_id, start_zeit,\r\n     ende_zeit, notiz, erstellt_am, geaendert_am)\r\nOUTPUT INSERTED.*\r\nVALUES\r\n    (@firma_id, @mitarbeiter_id, @mitarbeiter_name, @buchungsart, @vorgang_code, @bezeichnung,\r\n     @reparatur_id, @sammel_session_id, @start_request_id, NULL, @start_zeit,\r\n     NULL, @notiz, @erstellt_am, @geaendert_am);";
                offenCmd.Parameters.AddWithValue("@firma_id", firmaId);
                offenCmd.Parameters.AddWithValue("@mitarbeiter_id", zeit.MitarbeiterId);
                // Missing text values are stored as empty strings, while the nullable ids below
                // are stored as DBNull.
                offenCmd.Parameters.AddWithValue("@mitarbeiter_name", zeit.MitarbeiterName ?? "");
                offenCmd.Parameters.AddWithValue("@buchungsart", (int)zeit.Buchungsart);
                // Trim cannot meet a null here, because the validation above already rejected a
                // blank VorgangCode.
                offenCmd.Parameters.AddWithValue("@vorgang_code", zeit.VorgangCode.Trim());
                offenCmd.Parameters.AddWithValue("@bezeichnung", zeit.Bezeichnung ?? "");
                offenCmd.Parameters.AddWithValue("@reparatur_id", (object?)zeit.ReparaturId ?? DBNull.Value);
                offenCmd.Parameters.AddWithValue("@sammel_session_id", (object?)zeit.SammelSessionId ?? DBNull.Value);
                offenCmd.Parameters.AddWithValue("@start_request_id", zeit.StartRequestId);
                offenCmd.Parameters.AddWithValue("@start_zeit", zeit.Start);
                offenCmd.Parameters.AddWithValue("@notiz", zeit.Notiz ?? "");
                offenCmd.Parameters.AddWithValue("@erstellt_am", zeit.ErstelltAm);
                offenCmd.Parameters.AddWithValue("@geaendert_am", zeit.GeaendertAm);

                using SqlDataReader reader = await offenCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                    eingefuegt = SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader);
            }

            // If OUTPUT returned no row, the exception leaves the transaction uncommitted, so
            // nothing is kept.
            if (eingefuegt == null)
                throw new InvalidOperationException("Die ungeplante Arbeit konnte nicht gestartet werden.");

            // The reader was disposed when its block ended. This must happen first, because the
            // connection cannot commit while a data reader is still open.
            tx.Commit();
            return eingefuegt;
        }

        #endregion
    }
}
