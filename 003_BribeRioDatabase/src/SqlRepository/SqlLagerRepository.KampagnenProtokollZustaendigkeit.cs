/*
 * Provides the SQL Server data access for inventory campaigns: the responsible person, the
 * campaign protocol, reopening a closed campaign, position valuations, the latest count per
 * inventory, the atomic inventory booking, two lock-aware helpers, and the persons and place
 * assignments of a campaign. Each public method reads the tenant from GetCtx, opens its own
 * connection from _connectionFactory and filters every statement by firma_id. Many bodies run
 * inside wrapper helpers that turn specific SQL Server errors for missing tables or columns into
 * domain exceptions, so callers can tell "not set up yet" from other failures. Methods that take
 * ID lists send them in blocks of 1000 over one connection and sort the combined result in memory.
 * GetBestandMengeMitSperreAsync and InsertBewegungMitIdAsync open nothing themselves and rely on a
 * connection and transaction supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Implementierung von ILagerRepository.
    /// Öffnet per Operation eine eigene Connection aus der Factory (kein geteilter Zustand) und
    /// liest Mandant/Benutzer pro Aufruf aus dem Session-ContextStore.
    /// </summary>
    public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository, IEbayLagerRepository,
        IInventurMobileZaehlRepository, ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository,
        IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository, ILagerRepositoryMitFaehigkeiten
    {
        /// <summary>
        /// Changes the responsible person of a campaign of the current tenant, but only while its
        /// status is Vorbereitung or Laufend. A campaign in any other status, of another tenant or
        /// with an unknown id matches no row, and the method returns false. The body runs inside
        /// KampagnenTabellen.
        /// </summary>
        public Task<bool> UpdateInventurKampagneVerantwortlichAsync(
            int kampagneId, Guid verantwortlichVon, string verantwortlichVonName)
            => KampagnenTabellen(async () =>
            {
                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = @"
UPDATE dbo.[inventur_kampagnen]
SET verantwortlich_von = @von, verantwortlich_von_name = @name
WHERE id = @id AND firma_id = @firma AND status IN (@vorbereitung, @laufend);";
                cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.UniqueIdentifier) { Value = verantwortlichVon });
                // A null name is stored as an empty string, not as NULL.
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = verantwortlichVonName ?? "" });
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                // Both allowed statuses are passed as the int values of the enum, which is what
                // the status column is compared against in the WHERE clause.
                cmd.Parameters.Add(new SqlParameter("@vorbereitung", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Vorbereitung });
                cmd.Parameters.Add(new SqlParameter("@laufend", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Laufend });
                int count = await cmd.ExecuteNonQueryAsync();
                return count > 0;
            });

        /// <summary>
        /// Returns, for each given inventory, the newest gezaehlt_am among its positions.
        /// Inventories with no counted position (every gezaehlt_am NULL) are absent from the
        /// dictionary rather than mapped to a default date.
        /// </summary>
        public async Task<Dictionary<int, DateTime>> GetLetzteZaehlungJeInventurAsync(IEnumerable<int> inventurIds)
        {
            // Duplicates are removed before chunking, so each id lands in exactly one block and
            // entries from different blocks never overwrite each other. Null input counts as
            // empty.
            var ids = inventurIds?.Distinct().ToList() ?? new List<int>();
            var ergebnis = new Dictionary<int, DateTime>();
            // Empty input returns an empty dictionary without opening a connection.
            if (ids.Count == 0) return ergebnis;
            var ctx = GetCtx();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            // All blocks share one open connection. For example, 2500 ids give three queries, with
            // 1000, 1000 and 500 ids.
            foreach (var chunk in ids.Chunk(1000))
            {
                await using var cmd = con.CreateCommand();
                // The IN list for this block is produced by InListe on this very command with the
                // prefix "i". The tenant parameter is added separately below.
                cmd.CommandText = $@"
SELECT inventur_id, MAX(gezaehlt_am) AS letzte
FROM dbo.[{TblInventurPos}]
WHERE firma_id = @firma_id AND gezaehlt_am IS NOT NULL AND inventur_id IN ({InListe(cmd, chunk, "i")})
GROUP BY inventur_id;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    ergebnis[Convert.ToInt32(r.GetValue(0))] = SqlModelMapper.NormalizeSqlDateTime(r.GetDateTime(1));
            }
            return ergebnis;
        }

        // Spaltengenerisch lesende Masken (ek_netto_gebucht). Fehlt die Spalte,
        // kommt eine freundliche Ausnahme statt eines SQL-Fehlers.
        static async Task<T> BewertungsSpalten<T>(Func<Task<T>> aufruf)
        {
            // Only a SqlException with number 207 (invalid column name) whose message names
            // ek_netto_gebucht becomes InventurBewertungNichtVerfuegbarException, with the
            // original exception attached. Every other exception passes through unchanged.
            try { return await aufruf(); }
            catch (SqlException ex) when (ex.Number == 207 &&
                ex.Message.Contains("ek_netto_gebucht", StringComparison.OrdinalIgnoreCase))
            { throw new InventurBewertungNichtVerfuegbarException(ex); }
        }

        /// <summary>
        /// Reads the positions of the given inventories whose ek_netto_gebucht is set. Rows with
        /// NULL in that column are dropped by the WHERE clause. A missing column surfaces through
        /// BewertungsSpalten.
        /// </summary>
        public Task<List<InventurPositionBewertung>> GetInventurPositionBewertungenAsync(IEnumerable<int> inventurIds)
            => BewertungsSpalten(async () =>
            {
                // Null input is treated as an empty list. Duplicates are removed so no position is
                // read twice.
                var ids = inventurIds?.Distinct().ToList() ?? new List<int>();
                var liste = new List<InventurPositionBewertung>();
                if (ids.Count == 0) return liste;
                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();
                // Blocks of 1000 ids on one connection, the same as in
                // GetLetzteZaehlungJeInventurAsync.
                foreach (var chunk in ids.Chunk(1000))
                {
                    await using var cmd = con.CreateCommand();
                    cmd.CommandText = $@"
SELECT id, firma_id, inventur_id, produkt_id, ek_netto_gebucht
FROM dbo.[{TblInventurPos}]
WHERE firma_id = @firma_id AND inventur_id IN ({InListe(cmd, chunk, "i")}) AND ek_netto_gebucht IS NOT NULL
ORDER BY inventur_id, id;";
                    cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                    await using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync()) liste.Add(SqlModelMapper.Map<InventurPositionBewertung>(r));
                }
                // Each block's ORDER BY sorts only within that block, so the whole list is sorted
                // again here. If block one holds inventory 7 and block two holds inventory 3, the
                // result still lists 3 first.
                return liste.OrderBy(b => b.InventurId).ThenBy(b => b.Id).ToList();
            });

        /// <summary>
        /// Sets or clears ek_netto_gebucht for one position of the current tenant. Returns false
        /// when the tenant has no position with that id.
        /// </summary>
        public Task<bool> UpdateInventurPositionBewertungAsync(int positionId, decimal? ekNetto)
            => BewertungsSpalten(async () =>
            {
                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = @"
UPDATE dbo.[inventur_positionen] SET ek_netto_gebucht = @ek
WHERE id = @id AND firma_id = @firma_id;";
                // decimal(18,4). A null value is sent as DBNull, which clears the column.
                cmd.Parameters.Add(new SqlParameter("@ek", SqlDbType.Decimal)
                { Precision = 18, Scale = 4, Value = (object?)ekNetto ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = positionId });
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                int count = await cmd.ExecuteNonQueryAsync();
                return count > 0;
            });
        /// <summary>
        /// Protokoll-Masken sind robust: Fehlt die Tabelle, kommt eine freundliche
        /// Ausnahme statt einer Ladefehlermeldung.
        /// </summary>
        static async Task<T> ProtokollTabellen<T>(Func<Task<T>> aufruf)
        {
            // The protocol-table check comes first, so a missing-table message that matches
            // TblKampagneProtokoll is reported as InventurProtokollNichtVerfuegbarException, even
            // if it would also match the broader "inventur_kampagne" test below. Only error 208
            // (invalid object name) is translated. Any other exception propagates unchanged.
            try { return await aufruf(); }
            catch (SqlException ex) when (ex.Number == 208 &&
                ex.Message.Contains(TblKampagneProtokoll, StringComparison.OrdinalIgnoreCase))
            { throw new InventurProtokollNichtVerfuegbarException(ex); }
            catch (SqlException ex) when (ex.Number == 208 &&
                ex.Message.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase))
            { throw new InventurKampagnenNichtVerfuegbarException(ex); }
        }

        /// <summary>
        /// Returns the campaign's protocol with the newest entry first. Sorting by id DESC as well
        /// gives a fixed order between entries with the same zeitpunkt.
        /// </summary>
        public Task<List<InventurKampagneProtokollEintrag>> GetInventurKampagneProtokollAsync(int kampagneId)
            => ProtokollTabellen(async () =>
            {
                var ctx = GetCtx();
                var liste = new List<InventurKampagneProtokollEintrag>();
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT id, firma_id, kampagne_id, aktion, von_status, nach_status, anzahl, vorher, nachher, begruendung, detail,
       benutzer_id, benutzer_name, zeitpunkt
FROM dbo.[inventur_kampagne_protokoll]
WHERE firma_id = @firma AND kampagne_id = @kampagne
ORDER BY zeitpunkt DESC, id DESC;";
                cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    var eintrag = SqlModelMapper.Map<InventurKampagneProtokollEintrag>(r);
                    // Zeitpunkt is normalized after mapping, so the entries carry the same
                    // normalized time values as the other readers in this class.
                    eintrag.Zeitpunkt = SqlModelMapper.NormalizeSqlDateTime(eintrag.Zeitpunkt);
                    liste.Add(eintrag);
                }
                return liste;
            });

        public Task<InventurKampagneProtokollEintrag> InsertInventurKampagneProtokollAsync(InventurKampagneProtokollEintrag eintrag)
            => ProtokollTabellen(async () =>
            {
                // The check runs inside the async wrapper, so a null entry shows up as a faulted
                // task rather than a synchronous throw.
                if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
                var ctx = GetCtx();
                // The tenant is overwritten from the session context, so any FirmaId set by the
                // caller is ignored. KampagneId is taken from the entry as given.
                eintrag.FirmaId = ctx.firma_id;
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = ProtokollInsertSql;
                ProtokollParameter(cmd, eintrag, eintrag.AktionInt, eintrag.VonStatus, eintrag.NachStatus);
                // The scalar returned by ProtokollInsertSql becomes the new Id. The same object is
                // returned, now with FirmaId and Id filled in.
                eintrag.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                return eintrag;
            });

        // Protokollzeile und Wiedereröffnung bilden EINE Maske: klemmt die Zeile,
        // wird auch die Wiedereröffnung nicht gebucht (atomar + konsistent).
        public Task<bool> UpdateInventurKampagneWiederOeffnenAsync(int kampagneId, InventurKampagneProtokollEintrag eintrag)
            => ProtokollTabellen(async () =>
            {
                // Throws through the wrapper's task, the same as in
                // InsertInventurKampagneProtokollAsync.
                if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
                var ctx = GetCtx();
                eintrag.FirmaId = ctx.firma_id;
                // The kampagneId argument replaces the entry's KampagneId, so the log row belongs
                // to the campaign being reopened.
                eintrag.KampagneId = kampagneId;
                await using var con = _connectionFactory();
                await con.OpenAsync();
                // The status change and the log row share this transaction. Either both are stored
                // or neither is.
                await using var tx = await con.BeginTransactionAsync();
                try
                {
                    await using var cmdOpen = con.CreateCommand();
                    // SqlClient requires every command on a connection with a pending local
                    // transaction to be enlisted in it, so Transaction is set explicitly here and
                    // on cmdLog.
                    cmdOpen.Transaction = (SqlTransaction)tx;
                    cmdOpen.CommandText = @"
UPDATE dbo.[inventur_kampagnen]
SET status = @status
WHERE id = @id AND firma_id = @firma AND status IN (@s2, @s3);";
                    // The target status is Laufend. Only rows whose current status equals @s2 or
                    // @s3 (here both Abgeschlossen) and that belong to this tenant change.
                    cmdOpen.Parameters.Add(new SqlParameter("@status", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Laufend });
                    cmdOpen.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                    cmdOpen.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                    cmdOpen.Parameters.Add(new SqlParameter("@s2", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Abgeschlossen });
                    cmdOpen.Parameters.Add(new SqlParameter("@s3", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Abgeschlossen });
                    int count = await cmdOpen.ExecuteNonQueryAsync();
                    // No matching campaign: the transaction is rolled back, false is returned, and
                    // no log row is written.
                    if (count <= 0) { await tx.RollbackAsync(); return false; }

                    await using var cmdLog = con.CreateCommand();
                    cmdLog.Transaction = (SqlTransaction)tx;
                    cmdLog.CommandText = ProtokollInsertSql;
                    // The action and the status transition are fixed here (WiederGeoeffnet, from
                    // Abgeschlossen to Laufend), whatever AktionInt, VonStatus and NachStatus the
                    // entry carries. The remaining fields come from the entry.
                    ProtokollParameter(cmdLog, eintrag, (int)InventurKampagneProtokollAktion.WiederGeoeffnet,
                        (int)InventurKampagneStatus.Abgeschlossen, (int)InventurKampagneStatus.Laufend);
                    // The row count is not checked. A failing insert throws into the catch below,
                    // which rolls back the status change too. Errors from that rollback are
                    // swallowed, so the original exception is the one rethrown and then translated
                    // by ProtokollTabellen.
                    await cmdLog.ExecuteNonQueryAsync();

                    // The commit comes only after both statements have succeeded.
                    await tx.CommitAsync();
                    return true;
                }
                catch { try { await tx.RollbackAsync(); } catch { } throw; }
            });

        // Parameter-Helfer für den Protokoll-Insert.
        static void ProtokollParameter(SqlCommand cmd, InventurKampagneProtokollEintrag e,
            int aktion, int? von, int? nach)
        {
            // These parameter names must match those in ProtokollInsertSql. The action and
            // statuses are passed separately, so the same helper serves both the plain insert and
            // the reopen path. Optional fields go through DbWertOderNull, BenutzerName falls back
            // to an empty string, and Zeitpunkt is sent as it is.
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = e.FirmaId });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = e.KampagneId });
            cmd.Parameters.Add(new SqlParameter("@aktion", SqlDbType.Int) { Value = aktion });
            cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.Int) { Value = DbWertOderNull(von) });
            cmd.Parameters.Add(new SqlParameter("@nach", SqlDbType.Int) { Value = DbWertOderNull(nach) });
            cmd.Parameters.Add(new SqlParameter("@anzahl", SqlDbType.Int) { Value = DbWertOderNull(e.Anzahl) });
            cmd.Parameters.Add(new SqlParameter("@vorher", SqlDbType.NVarChar, 200) { Value = DbWertOderNull(e.Vorher) });
            cmd.Parameters.Add(new SqlParameter("@nachher", SqlDbType.NVarChar, 200) { Value = DbWertOderNull(e.Nachher) });
            cmd.Parameters.Add(new SqlParameter("@begruendung", SqlDbType.NVarChar, 1000) { Value = DbWertOderNull(e.Begruendung) });
            cmd.Parameters.Add(new SqlParameter("@detail", SqlDbType.NVarChar, 1000) { Value = DbWertOderNull(e.Detail) });
            cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier) { Value = DbWertOderNull((object?)e.BenutzerId) });
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = e.BenutzerName ?? "" });
            cmd.Parameters.Add(new SqlParameter("@zeit", SqlDbType.DateTime2) { Value = e.Zeitpunkt });
        }


        // Die gesamte Inventurbuchung läuft in der Datenbank als atomare Prozedur.
        // Das Repository prüft Firma und Benutzer, übergibt den Auftrag als JSON an
        // InventurAbschliessenAtomar und meldet ausschließlich das Prozedurergebnis.
        public async Task<InventurBuchungsErgebnis> BucheInventurdifferenzenAsync(InventurBuchungsAuftrag auftrag)
        {
            // The database does the whole booking. This method only checks the tenant and user,
            // serializes the order and interprets the procedure's answer.
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));
            var ctx = GetCtx();
            // A missing FirmaId (0 or below) or an empty BenutzerId falls back to the session. For
            // example, FirmaId 0 with session tenant 5 gives 5 and passes, while FirmaId 7 with
            // session tenant 5 fails the check below.
            int firmaId = auftrag.FirmaId > 0 ? auftrag.FirmaId : ctx.firma_id;
            Guid benutzerId = auftrag.BenutzerId == Guid.Empty ? ctx.UserId : auftrag.BenutzerId;
            // On a mismatch, a failed result comes back without any database call.
            if (firmaId != ctx.firma_id || benutzerId != ctx.UserId)
            {
                return InventurBuchungsErgebnis.Fehlgeschlagen(
                    "Die Inventur gehört nicht zur angemeldeten Firma oder zum Benutzer.",
                    null, true);
            }
            try
            {
                // Serialization sits inside the try block, so its exceptions also come back as a
                // failed result instead of being thrown.
                var auftragJson = InventurBuchungsFormat.Erstelle(auftrag, firmaId, benutzerId);
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "dbo.InventurAbschliessenAtomar";
                // Size -1 sends nvarchar(max), so the JSON length is not capped. Formatting.None
                // sends it without indentation.
                cmd.Parameters.Add(new SqlParameter("@auftrag", SqlDbType.NVarChar, -1)
                {
                    Value = auftragJson.ToString(Newtonsoft.Json.Formatting.None),
                });
                // The procedure's scalar is expected to be a JSON string. A null or non-string
                // value leads to an InvalidOperationException, which the general catch turns into
                // a failed result carrying that message.
                string? ergebnisJson = await cmd.ExecuteScalarAsync() as string;
                return InventurBuchungsFormat.LiesErgebnis(
                    ergebnisJson ?? throw new InvalidOperationException(
                        "Die Datenbank hat keinen Inventurabschluss bestätigt."));
            }
            catch (SqlException ex) when (ex.Number == 2812)
            {
                // 2812 is SQL Server's "could not find stored procedure" error. It is caught
                // before the general catch so that this case gets its own message.
                return InventurBuchungsErgebnis.Fehlgeschlagen(
                    "Für den sicheren Inventurabschluss fehlt Datenbankmigration256.",
                    null, true);
            }
            catch (Exception ex)
            {
                // Every other exception from the try block, including SQL errors raised inside the
                // procedure, becomes a failed result with the exception's message. None of them
                // escapes the method.
                return InventurBuchungsErgebnis.Fehlgeschlagen(ex.Message, null, true);
            }
        }

        /// <summary>
        /// Reads the stock quantity of one product at one storage location within the caller's
        /// transaction. UPDLOCK with ROWLOCK keeps an update lock on that row until the transaction
        /// ends, so a second transaction requesting the same lock waits, and the caller's
        /// read-then-write is not interleaved with a concurrent one. When no row exists,
        /// ExecuteScalar yields null and SafeToLong is given 0 as its second argument.
        /// </summary>
        async Task<long> GetBestandMengeMitSperreAsync(SqlConnection con, SqlTransaction tx,
            int firmaId, int produktId, int lagerOrtId)
        {
            using var cmd = con.CreateCommand();
            // The command must carry the caller's transaction. The lock lasts as long as that
            // transaction does, so the caller decides when it is released by committing or rolling
            // back.
            cmd.Transaction = tx;
            cmd.CommandText = @"
SELECT TOP 1 bestand_menge
FROM dbo.[lagerbestaende] WITH (UPDLOCK, ROWLOCK)
WHERE firma_id=@firma AND produkt_id=@pid AND lagerort_id=@loid;";
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = firmaId });
            cmd.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = produktId });
            cmd.Parameters.Add(new SqlParameter("@loid", SqlDbType.Int) { Value = lagerOrtId });
            return SafeToLong(await cmd.ExecuteScalarAsync(), 0);
        }

        /// <summary>
        /// Inserts one stock movement within the caller's transaction and returns the new id from
        /// OUTPUT INSERTED.id. It returns 0 if the scalar comes back null or DBNull.
        /// </summary>
        async Task<int> InsertBewegungMitIdAsync(SqlConnection con, SqlTransaction tx, Lagerbewegung bev)
        {
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.[lagerbewegungen]
    (firma_id, produkt_id, lagerort_von_id, lagerort_nach_id, menge_delta, datum, referenz, notiz, user_id,
     bewegung_typ, bestand_vorher, bestand_nachher, inventur_id, inventur_position_id)
OUTPUT INSERTED.id
VALUES
    (@firma, @pid, @von, @nach, @delta, @datum, @ref, @notiz, @user,
     @typ, @vorher, @nachher, @invid, @invposid);";
            cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = bev.FirmaId });
            cmd.Parameters.Add(new SqlParameter("@pid", SqlDbType.Int) { Value = bev.ProduktId });
            // Nullable location ids, stock values and inventory references are sent as DBNull,
            // while Referenz and Notiz fall back to empty strings instead.
            cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.Int) { Value = (object?)bev.LagerOrtVonId ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@nach", SqlDbType.Int) { Value = (object?)bev.LagerOrtNachId ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@delta", SqlDbType.Int) { Value = bev.MengeDelta });
            cmd.Parameters.Add(new SqlParameter("@datum", SqlDbType.DateTime2) { Value = bev.Datum });
            cmd.Parameters.Add(new SqlParameter("@ref", SqlDbType.NVarChar, 200) { Value = bev.Referenz ?? "" });
            cmd.Parameters.Add(new SqlParameter("@notiz", SqlDbType.NVarChar, -1) { Value = bev.Notiz ?? "" });
            cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.UniqueIdentifier) { Value = bev.UserId });
            cmd.Parameters.Add(new SqlParameter("@typ", SqlDbType.Int) { Value = bev.BewegungTyp });
            cmd.Parameters.Add(new SqlParameter("@vorher", SqlDbType.Int) { Value = (object?)bev.BestandVorher ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@nachher", SqlDbType.Int) { Value = (object?)bev.BestandNachher ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@invid", SqlDbType.Int) { Value = (object?)bev.InventurId ?? DBNull.Value });
            cmd.Parameters.Add(new SqlParameter("@invposid", SqlDbType.Int) { Value = (object?)bev.InventurPositionId ?? DBNull.Value });
            object? o = await cmd.ExecuteScalarAsync();
            return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
        }

        /// <summary>
        /// Positionen zu mehreren Inventuren in EINEM Durchgang. Eine <c>OR</c>-Kette mit Inventuren-ID-Parameter je
        /// ID scheitert ab ~2100 Parametern (SQL Server kennt 2100 Parameter pro Befehl) — das trifft die Haupt- wie
        /// auch die Posten-Inventur über die Gesamtzahl der Produkte. Akzeptiert <paramref name="inventurIds"/> daher
        /// beliebig lang und schickt die ID-Parameter in <c>IN (@i0, @i1, …)</c>-Blöcken à 1000 an den Server.
        /// </summary>
        public async Task<List<InventurPosition>> GetInventurPositionenFuerInventurenAsync(IEnumerable<int> inventurIds)
        {
            // Duplicates are removed first, so no inventory's positions are read twice across
            // blocks.
            List<int> ids = inventurIds?.Distinct().ToList() ?? [];
            var ergebnis = new List<InventurPosition>();
            if (ids.Count == 0)
            {
                return ergebnis;
            }

            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            // Each block is one query on the shared connection. For example, 2300 ids give blocks
            // of 1000, 1000 and 300, which keeps every command well under SQL Server's
            // 2100-parameter limit.
            foreach (int[] chunk in ids.Chunk(1000))
            {
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = $"""
                    SELECT * FROM dbo.[{TblInventurPos}]
                    WHERE firma_id = @firma_id AND inventur_id IN ({InListe(cmd, chunk, "i")})
                    ORDER BY inventur_id, produkt_id;
                    """;
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // The result is mapped from SELECT *, so SqlModelMapper sees every column the
                    // table currently has.
                    ergebnis.Add(SqlModelMapper.Map<InventurPosition>(r));
                }
            }

            // The final sort puts the positions in inventory order across all blocks. Within an
            // inventory, they are ordered by product.
            return ergebnis.OrderBy(p => p.InventurId).ThenBy(p => p.ProduktId).ToList();
        }

        /// <summary>
        /// Tabellen der Zuständigkeitskampagne sind eine Aufsatzschicht der Lagerwirtschaft: Fehlen sie, übersetzt
        /// diese Methode den Fehler 208/207 in die fachliche <see cref="InventurZustaendigkeitenNichtVerfuegbarException"/>
        /// bzw. <see cref="InventurKampagnenNichtVerfuegbarException"/> — den „noch nicht eingerichtet“-Zustand
        /// erkennt der Aufrufer so am Ausnahmetyp, nicht anhand des rohen Servertextes.
        /// </summary>
        private static async Task<T> ZustaendigkeitsTabellen<T>(Func<Task<T>> aufruf)
        {
            // The check through IstFehlend comes first and covers both 208 (invalid object name)
            // and 207 (invalid column name). A message it recognizes is reported as
            // InventurZustaendigkeitenNichtVerfuegbarException, even if it also contains
            // "inventur_kampagne". The second catch handles only 208. Every other exception
            // propagates unchanged.
            try
            {
                return await aufruf();
            }
            catch (SqlException ex) when (
                (ex.Number == 208 || ex.Number == 207)
                && InventurZustaendigkeitenNichtVerfuegbarException.IstFehlend(ex.Message))
            {
                throw new InventurZustaendigkeitenNichtVerfuegbarException(ex);
            }
            catch (SqlException ex) when (ex.Number == 208 && ex.Message.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <summary>Personen einer Zuständigkeitskampagne (<c>inventur_kampagne_personen</c>).</summary>
        public Task<List<InventurKampagnePerson>> GetInventurKampagnePersonenAsync(int kampagneId) =>
        ZustaendigkeitsTabellen(async () =>
        {
            // Lists the persons of one campaign of the current tenant in id order, which is the
            // order they were inserted if ids increase.
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            var liste = new List<InventurKampagnePerson>();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT id, firma_id, kampagne_id, name, benutzer_id, angelegt_am
                FROM dbo.[{TblKampagnePerson}]
                WHERE firma_id = @firma_id AND kampagne_id = @kampagne
                ORDER BY id;
                """;
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
            await using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                liste.Add(SqlModelMapper.Map<InventurKampagnePerson>(r));
            }

            return liste;
        });

        /// <summary>Legt eine Person einer Kampagne an und gibt sie mit ihrer neuen ID zurück.</summary>
        public Task<InventurKampagnePerson> InsertInventurKampagnePersonAsync(InventurKampagnePerson person) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // The check runs inside the async wrapper, so a null person surfaces as a faulted
                // task.
                ArgumentNullException.ThrowIfNull(person);
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                // The tenant comes from the session, and the caller's FirmaId is overwritten.
                // KampagneId is used as given.
                person.FirmaId = ctx.firma_id;
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = $"""
                    INSERT INTO dbo.[{TblKampagnePerson}] (firma_id, kampagne_id, name, benutzer_id, angelegt_am)
                    OUTPUT INSERTED.id
                    VALUES (@firma_id, @kampagne, @name, @benutzer, @am);
                    """;
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = person.KampagneId });
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 40) { Value = person.Name ?? "" });
                // A null BenutzerId is stored as NULL.
                cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier) { Value = person.BenutzerId ?? (object)DBNull.Value });
                // An unset AngelegtAm (DateTime default) is replaced by the current UTC time at
                // insert. The returned object still holds the default, because only Id is written
                // back to it.
                cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = person.AngelegtAm == default ? DateTime.UtcNow : person.AngelegtAm });
                // OUTPUT INSERTED.id returns the new key, which is written into the same object
                // that is returned.
                person.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                return person;
            });

        /// <summary>Benennt eine Person einer Kampagne um — nur ihren Namen, nicht die Kampagne.</summary>
        public Task<bool> UpdateInventurKampagnePersonNameAsync(int kampagneId, int personId, string name) =>
            ZustaendigkeitsTabellen(async () =>
            {
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = $"""
                    UPDATE dbo.[{TblKampagnePerson}] SET name = @name
                    WHERE id = @id AND firma_id = @firma_id AND kampagne_id = @kampagne;
                    """;
                // A null name is stored as an empty string.
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 40) { Value = name ?? "" });
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = personId });
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                // The WHERE clause also checks kampagneId. A person of another campaign or tenant
                // matches no row, and the result is false.
                return await cmd.ExecuteNonQueryAsync() > 0;
            });

        /// <summary>
        /// Löscht eine Person NUR wenn ihr kein Platz zugewiesen ist.
        /// Gibt <c>false</c>, wenn sie genutzt wird oder nicht gefunden wurde.
        /// </summary>
        public Task<bool> DeleteInventurKampagnePersonAsync(int kampagneId, int personId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                // The existence check and the delete run as one statement. NOT EXISTS looks at
                // place rows of the tenant with this person_id in any campaign, not only in
                // kampagneId.
                cmd.CommandText = $"""
                    DELETE FROM dbo.[{TblKampagnePerson}]
                    WHERE id = @id AND firma_id = @firma_id AND kampagne_id = @kampagne
                      AND NOT EXISTS (SELECT 1 FROM dbo.[{TblKampagnePlatz}] WHERE firma_id = @firma_id AND person_id = @id);
                    """;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = personId });
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                // false covers three cases: the person is unknown, belongs to another campaign, or
                // still has a place assigned.
                return await cmd.ExecuteNonQueryAsync() > 0;
            });

        /// <summary>Eine Zeile je bei der Kampagne erfassten Lagerort einschließlich seiner Zuweisung (person_id NULL = frei).</summary>
        public Task<List<InventurKampagnePlatzZuweisung>> GetInventurKampagneZuweisungenAsync(int kampagneId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // Returns the place rows of the campaign sorted by lagerort_id, including free
                // places.
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                var liste = new List<InventurKampagnePlatzZuweisung>();
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = $"""
                    SELECT id, firma_id, kampagne_id, lagerort_id, person_id
                    FROM dbo.[{TblKampagnePlatz}]
                    WHERE firma_id = @firma_id AND kampagne_id = @kampagne
                    ORDER BY lagerort_id;
                    """;
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    liste.Add(SqlModelMapper.Map<InventurKampagnePlatzZuweisung>(r));
                }

                return liste;
            });

        /// <summary>
        /// Weist Plätze einer Person zu bzw. gibt sie frei (<paramref name="personId"/> null). NUR person_id
        /// ändert sich — ein Zählstand in <c>inventur_positionen</c> wird hier nicht berührt.
        /// </summary>
        public Task<int> UpdateInventurKampagneZuweisungAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // Null input counts as empty, and duplicate ids are removed so each location is
                // updated once. An empty list returns 0 without opening a connection.
                List<int> ids = lagerortIds?.Distinct().ToList() ?? [];
                if (ids.Count == 0)
                {
                    return 0;
                }

                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();

                // Eine Transaktion über alle 1000er-Blöcke: ein einzelner UPDATE wäre
                // bei > 2100 Lagerort-Parametern nicht parametrisierbar.
                int geschrieben = 0;
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                // One transaction covers all blocks. If any block fails, the blocks already
                // written are rolled back as well.
                await using SqlTransaction tx = (SqlTransaction)await con.BeginTransactionAsync();
                try
                {
                    foreach (int[] chunk in ids.Chunk(1000))
                    {
                        await using SqlCommand cmd = con.CreateCommand();
                        cmd.Transaction = tx;
                        // The EXISTS guard is why @person is also checked here. A personId that
                        // does not belong to this tenant and campaign makes every row fail the
                        // condition, so 0 is returned and no exception is raised. With @person
                        // NULL, the condition holds and the places are released.
                        cmd.CommandText = $"""
                            UPDATE dbo.[{TblKampagnePlatz}] SET person_id = @person
                            WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id IN ({InListe(cmd, chunk, "o")})
                              AND (@person IS NULL OR EXISTS (SELECT 1 FROM dbo.[{TblKampagnePerson}]
                                                               WHERE id = @person AND firma_id = @firma_id AND kampagne_id = @kampagne));
                            """;

                        // Person muss zum Mandanten + zur Kampagne gehören (per EXISTS oben).
                        cmd.Parameters.Add(new SqlParameter("@person", SqlDbType.Int) { Value = personId ?? (object)DBNull.Value });
                        cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                        cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                        // Sums the rows matched per block. For example, 1500 distinct ids, of
                        // which 1400 are places of this campaign, add up to 1400. Ids without a
                        // place row in the campaign are not counted.
                        geschrieben += await cmd.ExecuteNonQueryAsync();
                    }

                    // The commit runs only after every block has succeeded.
                    await tx.CommitAsync();
                }
                catch
                {
                    try
                    {
                        // Errors from the rollback itself are swallowed, so the original exception
                        // is the one rethrown and then translated by ZustaendigkeitsTabellen.
                        await tx.RollbackAsync();
                    }
                    catch
                    {
                    }

                    throw;
                }

                // The returned count is the number of place rows matched across all blocks.
                return geschrieben;
            });
    }
}
