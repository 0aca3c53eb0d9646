/*
 * Persists and reads repair-related data in SQL Server, with every query scoped to the company id
 * returned by _firmaIdProvider. Its central piece closes an open terminal activity time inside one
 * locked transaction and keys that close to a stop request id, so a repeated stop request gets
 * back the row it already closed. Generic helpers take table and column names from the caller, map
 * rows through SqlModelMapper, and build insert and update statements through _builder. Apart from
 * the stop logic, each method opens its own connection from _connectionFactory and runs without a
 * transaction.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.Database;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Models;
using System.Text.Json;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository
    {
        /// <summary>
        /// Returns the row closed by this call, or the row an earlier call with the same
        /// stopRequestId already closed; it returns null when no company id is available or when
        /// there is neither an open row nor a row with this request id.
        /// </summary>
        public async Task<TerminalTaetigkeitsZeit?> StoppeTerminalTaetigkeitsZeitAsync(
            int mitarbeiterId,
            TerminalTaetigkeitsArt buchungsart,
            Guid stopRequestId,
            DateTime endeUtc)
        {
            // Both ids are required, so a stop can always be matched to its request on a later
            // repeat.
            if (mitarbeiterId <= 0 || stopRequestId == Guid.Empty)
                throw new ArgumentException("Mitarbeiter und Stopp-Anfrage sind erforderlich.");
            var firmaId = _firmaIdProvider();
            // A missing company id ends the call quietly before any connection is opened.
            if (firmaId <= 0) return null;

            endeUtc = AlsUtc(endeUtc);
            using var con = _connectionFactory();
            await con.OpenAsync();
            // The UPDLOCK/HOLDLOCK reads below hold their locks until this transaction ends, so
            // concurrent stops for the same employee and activity type run one after another.
            using var tx = con.BeginTransaction();

            // If this request id already closed a row, that row is returned unchanged and no
            // further open row is closed, so repeating the call cannot end a second activity.
            var stoppRetry = await LadeTerminalStoppRetryAsync(con, tx, firmaId, mitarbeiterId, (int)buchungsart, stopRequestId);
            if (stoppRetry != null)
            {
                tx.Commit();
                return stoppRetry;
            }

            // When several rows are open, only the one with the earliest start_zeit is closed by
            // this call.
            const string selectSql = @"SELECT TOP 1 *
FROM dbo.MV_TerminalTaetigkeitsZeiten WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id
  AND mitarbeiter_id = @mitarbeiter_id
  AND buchungsart = @buchungsart
  AND ende_zeit IS NULL
ORDER BY start_zeit;";
            using var select = con.CreateCommand();
            select.Transaction = tx;
            select.CommandText = selectSql;
            select.Parameters.AddWithValue("@firma_id", firmaId);
            select.Parameters.AddWithValue("@mitarbeiter_id", mitarbeiterId);
            select.Parameters.AddWithValue("@buchungsart", (int)buchungsart);
            TerminalTaetigkeitsZeit? aktuell;
            using (var reader = await select.ExecuteReaderAsync())
                aktuell = await reader.ReadAsync() ? SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader) : null;

            // With no open row left, the result depends only on whether this request id already
            // stamped a row; otherwise null is returned.
            if (aktuell == null)
            {
                var retry = await LadeTerminalStoppRetryAsync(con, tx, firmaId, mitarbeiterId, (int)buchungsart, stopRequestId);
                tx.Commit();
                return retry;
            }
            // Start is normalised the same way as the end before comparing. For example, start
            // 08:00 UTC and end 07:59 UTC throws, and the transaction is disposed without a
            // commit.
            if (endeUtc < AlsUtc(aktuell.Start))
                throw new InvalidOperationException("Das Ende darf nicht vor dem Start der ungeplanten Arbeit liegen.");

            TerminalTaetigkeitsZeit? beendet = null;
            // The ende_zeit IS NULL condition keeps an already closed row from being overwritten,
            // OUTPUT INSERTED.* returns the updated row in the same round trip, and geaendert_am
            // takes the end time rather than the current time.
            const string updateSql = @"UPDATE dbo.MV_TerminalTaetigkeitsZeiten
SET ende_zeit = @ende_zeit,
    stop_request_id = @stop_request_id,
    geaendert_am = @ende_zeit
OUTPUT INSERTED.*
WHERE id = @id
  AND firma_id = @firma_id
  AND ende_zeit IS NULL;";
            using (var update = con.CreateCommand())
            {
                update.Transaction = tx;
                update.CommandText = updateSql;
                update.Parameters.AddWithValue("@ende_zeit", endeUtc);
                update.Parameters.AddWithValue("@stop_request_id", stopRequestId);
                update.Parameters.AddWithValue("@id", aktuell.Id);
                update.Parameters.AddWithValue("@firma_id", firmaId);
                using var reader = await update.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                    beendet = SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader);
            }
            // No row came back from the update, so the call falls back to the lookup by request id
            // before committing.
            if (beendet == null)
            {
                var retry = await LadeTerminalStoppRetryAsync(con, tx, firmaId, mitarbeiterId, (int)buchungsart, stopRequestId);
                tx.Commit();
                return retry;
            }
            tx.Commit();
            return beendet;
        }

        /// <summary>
        /// Finds the row stamped with this stop request id, whether that happened in this call or
        /// an earlier one, and locks it within the given transaction.
        /// </summary>
        private static async Task<TerminalTaetigkeitsZeit?> LadeTerminalStoppRetryAsync(
            SqlConnection con, SqlTransaction? tx, int firmaId, int mitarbeiterId, int buchungsart, Guid stopRequestId)
        {
            const string sql = @"SELECT TOP 1 *
FROM dbo.MV_TerminalTaetigkeitsZeiten WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id
  AND mitarbeiter_id = @mitarbeiter_id
  AND buchungsart = @buchungsart
  AND stop_request_id = @stop_request_id;";
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@mitarbeiter_id", mitarbeiterId);
            cmd.Parameters.AddWithValue("@buchungsart", buchungsart);
            cmd.Parameters.AddWithValue("@stop_request_id", stopRequestId);
            using var reader = await cmd.ExecuteReaderAsync();
            return await reader.ReadAsync() ? SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader) : null;
        }

        /// <summary>
        /// requestSpalte becomes part of the SQL text as a column name, while the request id itself
        /// is passed as a parameter; at most one row is returned and locked.
        /// </summary>
        private static async Task<TerminalTaetigkeitsZeit?> LadeTerminalTaetigkeitNachRequestAsync(
            SqlConnection con, SqlTransaction? tx, int firmaId, string requestSpalte, Guid requestId)
        {
            var sql = @"SELECT TOP 1 *
FROM dbo.MV_TerminalTaetigkeitsZeiten WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND " + requestSpalte + @" = @request_id;";
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@request_id", requestId);
            using var reader = await cmd.ExecuteReaderAsync();
            return await reader.ReadAsync()
                ? SqlModelMapper.Map<TerminalTaetigkeitsZeit>(reader)
                : null;
        }

        /// <summary>
        /// Unspecified values are taken as already being UTC rather than converted. For example,
        /// Local 10:00 at UTC+2 becomes 08:00 UTC, while Unspecified 10:00 stays 10:00, now marked
        /// as UTC.
        /// </summary>
        private static DateTime AlsUtc(DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        /// <summary>
        /// A blank token returns null without a query, and a token belonging to another company
        /// also yields null.
        /// </summary>
        public async Task<Reparatur?> GetReparaturByBerichtTokenAsync(string qrToken)
        {
            if (string.IsNullOrWhiteSpace(qrToken))
                return null;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT TOP 1 * FROM dbo.MV_Reparaturen WHERE firma_id = @firma_id AND bericht_qr_token = @token;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@token", qrToken);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<Reparatur>(r) : null;
        }

        // QueryListAsync: T muss BaseModel sein
        private async Task<List<T>> QueryListAsync<T>(string table, string fkColumn, int fkValue)
            where T : BaseModel, new()
        {
            var list = new List<T>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"SELECT * FROM dbo.{table} WHERE firma_id = @firma_id AND {fkColumn} = @fk ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@fk", fkValue);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<T>(r));
            return list;
        }

        // QueryAllAsync: T muss BaseModel sein
        private async Task<List<T>> QueryAllAsync<T>(string table, string orderColumn)
            where T : BaseModel, new()
        {
            var list = new List<T>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"SELECT * FROM dbo.{table} WHERE firma_id = @firma_id ORDER BY {orderColumn};";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<T>(r));
            return list;
        }

        // QueryByIdAsync: T muss BaseModel sein
        private async Task<T?> QueryByIdAsync<T>(string table, int id)
            where T : BaseModel, new()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"SELECT TOP 1 * FROM dbo.{table} WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<T>(r) : null;
        }

        // Insert: T muss BaseModel sein
        private async Task<T> InsertEntityAsync<T>(T entity, string table) where T : BaseModel, new()
        {
            // Firma und Timestamps setzen
            var ctx0 = GetCtx();
            if (entity is ReparaturArbeitszeit arbeit)
            {
                arbeit.Firma_Id = ctx0.firma_id;
                arbeit.ErstelltAm = DateTime.Now;
                arbeit.GeaendertAm = DateTime.Now;
            }
            else if (entity is ReparaturErsatzteilPosition ersatzteil)
            {
                ersatzteil.Firma_Id = ctx0.firma_id;
                ersatzteil.ErstelltAm = DateTime.Now;
                ersatzteil.GeaendertAm = DateTime.Now;
            }
            else if (entity is ReparaturMitarbeiterZuordnung zuordnung)
            {
                // Only ErstelltAm is set here, with no GeaendertAm.
                zuordnung.Firma_Id = ctx0.firma_id;
                zuordnung.ErstelltAm = DateTime.Now;
            }
            else if (entity is ReparaturProblemVorlage vorlage)
            {
                vorlage.Firma_Id = ctx0.firma_id;
                vorlage.ErstelltAm = DateTime.Now;
                vorlage.GeaendertAm = DateTime.Now;
            }
            else if (entity is ReparaturProblemVorlageErsatzteil vorlageErsatzteil)
            {
                // Only the company id is set here, with no timestamps.
                vorlageErsatzteil.Firma_Id = ctx0.firma_id;
            }
            else if (entity is ReparaturProblemVorlageMedium vorlageMedium)
            {
                vorlageMedium.Firma_Id = ctx0.firma_id;
                vorlageMedium.ErstelltAm = DateTime.Now;
            }

            using var con = _connectionFactory();
            await con.OpenAsync();
            // The insert plan comes from _builder for this connection and table, and its statement
            // must return the new key as a scalar.
            var plan = await _builder.BuildInsertAsync<T>(con, table);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, entity, ctx0);
            var newId = await cmd.ExecuteScalarAsync();
            // The new key is written back through reflection onto a property named Id; if the type
            // has no such property, the entity is returned without an id.
            entity.GetType().GetProperty("Id")?.SetValue(entity, Convert.ToInt32(newId));
            return entity;
        }

        // Update: T muss BaseModel sein
        private async Task<T> UpdateEntityAsync<T>(T entity, string table) where T : BaseModel, new()
        {
            if (entity is ReparaturProblemVorlage vorlage)
                vorlage.GeaendertAm = DateTime.Now;
            if (entity is ReparaturArbeitszeit arbeit)
                arbeit.GeaendertAm = DateTime.Now;
            if (entity is ReparaturErsatzteilPosition ersatzteil)
                ersatzteil.GeaendertAm = DateTime.Now;

            var ctx0 = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<T>(con, table);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // The Id property must hold an int for this cast to succeed; a type without an Id
            // property yields 0.
            int id = (int)(entity.GetType().GetProperty("Id")?.GetValue(entity) ?? 0);
            plan.FillParams(cmd, entity, ctx0, id);
            await cmd.ExecuteNonQueryAsync();
            return entity;
        }

        /// <summary>
        /// Removes every row of the given child table that belongs to this repair within the
        /// current company.
        /// </summary>
        private async Task DeleteChildRowsAsync(string table, int reparaturId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"DELETE FROM dbo.{table} WHERE reparatur_id = @rep_id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@rep_id", reparaturId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The template's spare parts are always removed, while steps and media are removed only
        /// when onlyErsatzteile is false. The three deletes run as separate statements without a
        /// transaction, so a failure partway leaves the earlier deletes in place.
        /// </summary>
        private async Task DeleteChildRowsByVorlageAsync(int vorlageId, bool onlyErsatzteile = false)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.MV_ReparaturProblemVorlageErsatzteile WHERE vorlage_id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", vorlageId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();

            if (!onlyErsatzteile)
            {
                using var cmdSchritte = con.CreateCommand();
                cmdSchritte.CommandText = "DELETE FROM dbo.MV_ReparaturProblemVorlageSchritte WHERE vorlage_id = @id AND firma_id = @firma_id;";
                cmdSchritte.Parameters.AddWithValue("@id", vorlageId);
                cmdSchritte.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                await cmdSchritte.ExecuteNonQueryAsync();

                using var cmd2 = con.CreateCommand();
                cmd2.CommandText = "DELETE FROM dbo.MV_ReparaturProblemVorlageMedien WHERE vorlage_id = @id AND firma_id = @firma_id;";
                cmd2.Parameters.AddWithValue("@id", vorlageId);
                cmd2.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                await cmd2.ExecuteNonQueryAsync();
            }
        }

        // QueryListOrderedAsync: T muss BaseModel sein
        private async Task<List<T>> QueryListOrderedAsync<T>(string table, string fkColumn, int fkValue, string orderColumn)
            where T : BaseModel, new()
        {
            var list = new List<T>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $@"SELECT * FROM dbo.{table} WHERE firma_id = @firma_id AND {fkColumn} = @fk ORDER BY {orderColumn};";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@fk", fkValue);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<T>(r));
            return list;
        }

        // ─── ObjektFeld ─────────────────────────────────────────────────────────────
        public async Task<List<ObjektFeld>> GetObjektFelderAsync(int? kategorieId = null)
        {
            var list = new List<ObjektFeld>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            if (kategorieId.HasValue)
            {
                cmd.CommandText = @"SELECT * FROM dbo.MV_ObjektFelder
                    WHERE firma_id = @firma_id AND (kategorie_id = @kat_id OR kategorie_id IS NULL)
                    ORDER BY reihenfolge, feldname;";
                cmd.Parameters.AddWithValue("@kat_id", kategorieId.Value);
            }
            else
            {
                cmd.CommandText = @"SELECT * FROM dbo.MV_ObjektFelder
                    WHERE firma_id = @firma_id
                    ORDER BY reihenfolge, feldname;";
            }
            // The company parameter is added after the branch because both query variants need it.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<ObjektFeld>(r));
            return list;
        }

        /// <summary>
        /// Firma_Id and ErstelltAm are set before the insert, the context uses Guid.Empty when
        /// there is no user id, and the scalar result becomes f.Id.
        /// </summary>
        public async Task<ObjektFeld> AddObjektFeldAsync(ObjektFeld f)
        {
            f.Firma_Id = _firmaIdProvider();
            f.ErstelltAm = DateTime.Now;
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<ObjektFeld>(con, "MV_ObjektFelder");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, f, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty));
            var newId = await cmd.ExecuteScalarAsync();
            f.Id = Convert.ToInt32(newId);
            return f;
        }

        /// <summary>
        /// The update is keyed on f.Id, and unlike UpdateEntityAsync no timestamp or company id is
        /// set beforehand.
        /// </summary>
        public async Task<ObjektFeld> UpdateObjektFeldAsync(ObjektFeld f)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildUpdateAsync<ObjektFeld>(con, "MV_ObjektFelder");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, f, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty), f.Id);
            await cmd.ExecuteNonQueryAsync();
            return f;
        }
    }
}
