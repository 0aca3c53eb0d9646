/*
 * Reads and writes stock-location inventories, their counted positions and inventory campaigns on
 * SQL Server, and every hand-written query filters by the firm id taken from GetCtx. Each data
 * method opens its own connection from _connectionFactory, runs its commands, maps rows with
 * SqlModelMapper and disposes reader, command and connection in nested finally blocks. Inserts and
 * position updates take their SQL from _builder plans, and the id returned by ExecuteScalar is
 * written back into the model. Concurrent writers are held apart by conditions inside the
 * statements themselves: a status guard on header figures, a serial-number comparison on
 * positions, and a serializable check that allows one open inventory per location. Campaign calls
 * run through a wrapper that turns a missing campaign table into
 * InventurKampagnenNichtVerfuegbarException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Server-Umsetzung der Lagerplatzinventur.
    ///
    /// <see cref="UpdateInventurKopfzahlenAsync"/> schreibt die im Aufrufer gerechneten Kennzahlen
    /// nur, wenn die Inventur noch den erwarteten (oder bereits den neuen) Status hat.
    /// </summary>
    public sealed partial class SqlLagerRepository : ILagerRepository
    {
        #region Inventur

        /// <summary>
        /// Returns at most limit inventories of one location, newest start first. The limit goes
        /// into TOP unchanged, so 0 gives an empty list; unlike GetInventurenAsync there is no
        /// fallback to a default.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurenByLagerortAsync(int lagerortId, int limit = 20)
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzInventur>();
            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    // The sort has no id tie-breaker, so inventories with the same start time come
                    // back in an order the server chooses.
                    cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id AND lagerort_id = @loid
ORDER BY gestartet_am DESC;";
                    cmd.Parameters.AddWithValue("@limit", limit);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@loid", lagerortId);

                    var r = await cmd.ExecuteReaderAsync();
                    try
                    {
                        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<LagerplatzInventur>(r));
                        // The return happens inside the try, so the finally blocks dispose the
                        // reader, then the command, then the connection before the task completes.
                        return list;
                    }
                    finally { if (r != null) r.Dispose(); }
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Returns true when at least one row matched. With expected status A and new status B, a
        /// row in A is moved to B and gets the figures, and a row already in B only gets the
        /// figures, so a repeated call still succeeds. A row in any other status, an unknown id or
        /// an id of another firm gives false.
        /// </summary>
        public async Task<bool> UpdateInventurKopfzahlenAsync(int inventurId, InventurStatus erwarteterStatus,
            InventurStatus neuerStatus, int positionenGesamt, int positionenGezaehlt, int positionenMitAbweichung)
        {
            var ctx = GetCtx();

            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    // The status test sits in the UPDATE's own WHERE, so the check and the write
                    // happen in one statement and another writer cannot change the status between
                    // them.
                    cmd.CommandText = @"
UPDATE dbo.[lagerplatz_inventuren]
SET positionen_gesamt         = @gesamt,
    positionen_gezaehlt       = @gezaehlt,
    positionen_mit_abweichung = @abweichung,
    status                    = @neu
WHERE id = @id AND firma_id = @firma AND status IN (@erwartet, @neu);";
                    cmd.Parameters.Add(new SqlParameter("@gesamt", SqlDbType.Int) { Value = positionenGesamt });
                    cmd.Parameters.Add(new SqlParameter("@gezaehlt", SqlDbType.Int) { Value = positionenGezaehlt });
                    cmd.Parameters.Add(new SqlParameter("@abweichung", SqlDbType.Int) { Value = positionenMitAbweichung });
                    // Enum statuses are sent as their integer value because the status column is
                    // compared with integer parameters.
                    cmd.Parameters.Add(new SqlParameter("@neu", SqlDbType.Int) { Value = (int)neuerStatus });
                    cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = inventurId });
                    cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                    cmd.Parameters.Add(new SqlParameter("@erwartet", SqlDbType.Int) { Value = (int)erwarteterStatus });

                    // Uses > 0 rather than == 1 because id and firma_id together select the row;
                    // any match counts as success.
                    return await cmd.ExecuteNonQueryAsync() > 0;
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// A status other than Abgeschlossen and Storniert counts as open, matching the check in
        /// InsertInventurExklusivAsync. All locations of the firm are returned, with no row limit.
        /// Rows whose status is NULL fail both &lt;&gt; tests and are left out.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetOffeneInventurenAsync()
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzInventur>();
            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    cmd.CommandText = @"
SELECT *
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id AND status <> @abgeschlossen AND status <> @storniert
ORDER BY gestartet_am DESC;";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@abgeschlossen", (int)InventurStatus.Abgeschlossen);
                    cmd.Parameters.AddWithValue("@storniert", (int)InventurStatus.Storniert);

                    var r = await cmd.ExecuteReaderAsync();
                    try
                    {
                        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<LagerplatzInventur>(r));
                        return list;
                    }
                    finally { if (r != null) r.Dispose(); }
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Overwrites FirmaId from the context before inserting, so the caller's value is ignored.
        /// The same object is returned, with Id set from the scalar the insert plan returns.
        /// </summary>
        public async Task<InventurPosition> InsertInventurPositionAsync(InventurPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            var ctx = GetCtx();
            position.FirmaId = ctx.firma_id;

            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();
                // The plan is built on the already opened connection for each call, before the
                // command that uses it is created.
                var plan = await _builder.BuildInsertAsync<InventurPosition>(con, TblInventurPos);

                var cmd = con.CreateCommand();
                try
                {
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, position, ctx);

                    var ne = await cmd.ExecuteScalarAsync();
                    // Convert.ToInt32 turns the returned scalar into the new key; TrySet writes it
                    // by property name "Id".
                    SqlModelMapper.TrySet(position, "Id", Convert.ToInt32(ne));
                    return position;
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Passes the position's own SeriennummernJson as the expected value, so the write only
        /// succeeds when the stored serial numbers already equal the ones the object carries. Any
        /// false result, including an unknown id, leads to the InvalidOperationException below.
        /// </summary>
        public async Task<InventurPosition> UpdateInventurPositionAsync(InventurPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));

            if (!await TryUpdateInventurPositionAsync(position, position.SeriennummernJson))
                throw new InvalidOperationException(
                    "Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");

            return position;
        }

        /// <summary>
        /// Die Zählung vom Mobilgerät schreibt hier wie <see cref="TryUpdateInventurPositionAsync"/>;
        /// eine Quellzeit des Geräts wird im SQL-Server-Betrieb nicht verglichen.
        /// </summary>
        public Task<bool> TryUpdateInventurPositionMobilAsync(InventurPosition position, string? erwarteteSeriennummernJson)
            => TryUpdateInventurPositionAsync(position, erwarteteSeriennummernJson);

        /// <summary>
        /// Der SQL-Server-Betrieb legt Kampagnen-Inventuren nicht in einem Schritt an; der Aufrufer
        /// erhält die Meldung, dass die Kampagnen hier nicht verfügbar sind.
        /// </summary>
        public Task<(LagerplatzInventur, LagerplatzInventur)> InsertKampagnenInventurExklusivAsync(LagerplatzInventur kopf, int kampagneId)
            => throw new InventurKampagnenNichtVerfuegbarException();

        /// <summary>
        /// Optimistic write: the position is saved only if the stored serial numbers still equal
        /// erwarteteSeriennummernJson. The result is true for exactly one updated row and false
        /// otherwise. FirmaId is forced to the context firm before the parameters are filled.
        /// </summary>
        public async Task<bool> TryUpdateInventurPositionAsync(InventurPosition position, string erwarteteSeriennummernJson)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            var ctx = GetCtx();
            position.FirmaId = ctx.firma_id;

            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();
                // The update plan keys on id and firma_id. The code below relies on its SQL ending
                // with that WHERE clause so it can append a further condition.
                var plan = await _builder.BuildUpdateAsync<InventurPosition>(con, TblInventurPos, "id", "firma_id");

                var cmd = con.CreateCommand();
                try
                {
                    // Trailing whitespace and the semicolon are stripped so the appended AND joins
                    // the existing WHERE. COALESCE turns a NULL column into an empty string, which
                    // matches the null-to-empty mapping of the expected value below. The BIN2
                    // collation compares code points, so stored ["a1"] against expected ["A1"]
                    // does not match and the call returns false.
                    cmd.CommandText =
                        plan.Sql.TrimEnd().TrimEnd(';') +
                        " AND COALESCE([seriennummern_json], N'') COLLATE Latin1_General_100_BIN2 = @erwartete_seriennummern;";
                    // position.Id is passed as the key value for the plan's WHERE on id.
                    plan.FillParams(cmd, position, ctx, position.Id);
                    // Size -1 makes the parameter nvarchar(max), so long serial-number JSON is
                    // compared in full.
                    cmd.Parameters
                        .Add("@erwartete_seriennummern", SqlDbType.NVarChar, -1)
                        .Value = erwarteteSeriennummernJson ?? "";
                    return await cmd.ExecuteNonQueryAsync() == 1;
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Returns null when the id does not exist or belongs to another firm, because both filters
        /// sit in the same WHERE.
        /// </summary>
        public async Task<InventurPosition?> GetInventurPositionAsync(int positionId)
        {
            var ctx = GetCtx();
            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[inventur_positionen]
WHERE Id = @id AND firma_id = @firma_id;";
                    cmd.Parameters.AddWithValue("@id", positionId);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

                    var r = await cmd.ExecuteReaderAsync();
                    try
                    {
                        if (await r.ReadAsync()) return SqlModelMapper.Map<InventurPosition>(r);
                        return null;
                    }
                    finally { if (r != null) r.Dispose(); }
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Returns the positions of one inventory ordered by produkt_id. An unknown or foreign
        /// inventory id gives an empty list rather than an error.
        /// </summary>
        public async Task<List<InventurPosition>> GetInventurPositionenAsync(int inventurId)
        {
            var ctx = GetCtx();
            var list = new List<InventurPosition>();
            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    cmd.CommandText = @"
SELECT *
FROM dbo.[inventur_positionen]
WHERE firma_id = @firma_id AND inventur_id = @iid
ORDER BY produkt_id;";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@iid", inventurId);

                    var r = await cmd.ExecuteReaderAsync();
                    try
                    {
                        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<InventurPosition>(r));
                        return list;
                    }
                    finally { if (r != null) r.Dispose(); }
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Alle Inventuren der Firma über alle Lagerorte, neueste zuerst. Die Anzahl ist auf
        /// <paramref name="limit"/> begrenzt (bei 0 oder weniger 200).
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurenAsync(int limit = 200)
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzInventur>();
            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    // id DESC breaks ties between equal start times, so the order is stable from
                    // call to call.
                    cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id
ORDER BY gestartet_am DESC, id DESC;";
                    // Example: limit -5 or 0 becomes TOP 200, and limit 50 stays 50.
                    cmd.Parameters.AddWithValue("@limit", limit <= 0 ? 200 : limit);
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

                    var r = await cmd.ExecuteReaderAsync();
                    try
                    {
                        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<LagerplatzInventur>(r));
                        return list;
                    }
                    finally { if (r != null) r.Dispose(); }
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Returns every inventory number of the firm that contains the year between hyphens, in no
        /// set order. The D4 format pads short years, so 987 searches for "%-0987-%", while 12345
        /// stays five digits.
        /// </summary>
        public async Task<List<string>> GetInventurNummernAsync(int jahr)
        {
            var ctx = GetCtx();
            var list = new List<string>();
            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();

                var cmd = con.CreateCommand();
                try
                {
                    cmd.CommandText = @"
SELECT inventur_nummer
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id
  AND inventur_nummer IS NOT NULL
  AND inventur_nummer LIKE @muster;";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@muster", $"%-{jahr:D4}-%");

                    var r = await cmd.ExecuteReaderAsync();
                    try
                    {
                        while (await r.ReadAsync())
                            if (!r.IsDBNull(0)) list.Add(r.GetString(0));
                        return list;
                    }
                    finally { if (r != null) r.Dispose(); }
                }
                finally { if (cmd != null) cmd.Dispose(); }
            }
            finally { if (con != null) con.Dispose(); }
        }

        /// <summary>
        /// Creates an inventory only if its location has no open one. The result is (created, null)
        /// on success or (null, existing) when an open inventory already exists; the existing one
        /// is the open row with the highest id.
        /// </summary>
        public async Task<(LagerplatzInventur?, LagerplatzInventur?)> InsertInventurExklusivAsync(
            LagerplatzInventur inventur)
        {
            if (inventur == null) throw new ArgumentNullException(nameof(inventur));
            var ctx = GetCtx();
            inventur.FirmaId = ctx.firma_id;

            var con = _connectionFactory();
            try
            {
                await con.OpenAsync();
                // Under these locks a second caller for the same firm and location waits at its
                // check until the first commits, then finds the new row and returns it as existing
                // instead of creating a duplicate.
                var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable);
                try
                {
                    // Prüfen und Anlegen in einer serialisierbaren Transaktion gegen die
                    // Doppelanlage: SERIALIZABLE unterbindet Phantome in der
                    // Bereichssperre, UPDLOCK hält die Prüfung bis zum Commit fest.
                    LagerplatzInventur? bestehende = null;
                    var pruef = con.CreateCommand();
                    try
                    {
                        pruef.Transaction = tx;
                        pruef.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerplatz_inventuren] WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND lagerort_id = @loid
  AND status NOT IN (@abgeschlossen, @storniert)
ORDER BY id DESC;";
                        pruef.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        pruef.Parameters.AddWithValue("@loid", inventur.LagerortId);
                        pruef.Parameters.AddWithValue("@abgeschlossen", (int)InventurStatus.Abgeschlossen);
                        pruef.Parameters.AddWithValue("@storniert", (int)InventurStatus.Storniert);
                        // The using declaration closes the reader when the try block ends. Without
                        // multiple active result sets a connection allows one open reader, and the
                        // insert below could not run while it stayed open.
                        using var r = await pruef.ExecuteReaderAsync();
                        if (await r.ReadAsync()) bestehende = SqlModelMapper.Map<LagerplatzInventur>(r);
                    }
                    finally { if (pruef != null) pruef.Dispose(); }

                    // Committing without an insert still ends the transaction and releases the
                    // range locks taken by the check.
                    if (bestehende != null)
                    {
                        // Es gibt bereits eine offene Inventur: Transaktion ohne Anlage beenden.
                        await tx.CommitAsync();
                        return (null, bestehende);
                    }

                    // The transaction is handed to the builder because SqlClient requires every
                    // command on a connection with a pending local transaction to carry that
                    // transaction.
                    var plan = await _builder.BuildInsertAsync<LagerplatzInventur>(con, TblInventur, tx);
                    // The check command is already disposed, so the variable is reused for the
                    // insert command.
                    pruef = con.CreateCommand();
                    try
                    {
                        pruef.Transaction = tx;
                        pruef.CommandText = plan.Sql;
                        plan.FillParams(pruef, inventur, ctx);
                        var ne = await pruef.ExecuteScalarAsync();
                        SqlModelMapper.TrySet(inventur, "Id", Convert.ToInt32(ne));
                    }
                    finally { if (pruef != null) pruef.Dispose(); }

                    await tx.CommitAsync();
                    return (inventur, null);
                }
                catch
                {
                    // A failing rollback is swallowed so that the bare throw rethrows the original
                    // exception with its stack trace.
                    try { await tx.RollbackAsync(); } catch { /* Verbindung ggf. bereits tot */ }
                    throw;
                }
                finally { if (tx != null) await tx.DisposeAsync(); }
            }
            finally { if (con != null) await con.DisposeAsync(); }
        }
        #endregion

        #region Inventurkampagnen

        /// <summary>
        /// Error 208 is SQL Server's invalid-object-name error. It is translated only when the
        /// message names an inventur_kampagne table, as in "Invalid object name
        /// 'dbo.inventur_kampagnen'"; a missing table of any other name still surfaces as
        /// SqlException.
        /// </summary>
        private static async Task<T> KampagnenTabellen<T>(Func<Task<T>> aufruf)
        {
            try { return await aufruf(); }
            catch (SqlException ex) when (ex.Number == 208
                && ex.Message.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase))
            {
                // Kampagnentabellen fehlen noch: eigene Ausnahme, damit das
                // ViewModel den Kampagnenbereich freundlich abschalten kann statt rohes SQL zu zeigen
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <summary>
        /// Adapts a call without a result to the generic wrapper by returning a dummy true, so both
        /// forms share the same exception filter.
        /// </summary>
        private static Task KampagnenTabellen(Func<Task> aufruf)
            => KampagnenTabellen<bool>(async () => { await aufruf(); return true; });

        /// <summary>
        /// Throws InventurKampagnenNichtVerfuegbarException unless dbo holds a user table of the
        /// given name. OBJECT_ID with type U returns NULL for a missing table or an object of
        /// another type.
        /// </summary>
        private static async Task KampagnenTabelleMussExistieren(SqlConnection con, string tabelle)
        {
            var cmd = con.CreateCommand();
            try
            {
                // Existenz der Tabelle über OBJECT_ID prüfen.
                cmd.CommandText = "SELECT OBJECT_ID(N'dbo.' + @tabelle, N'U');";
                cmd.Parameters.AddWithValue("@tabelle", tabelle);
                var id = await cmd.ExecuteScalarAsync();
                if (id == null || id is DBNull)
                    throw new InventurKampagnenNichtVerfuegbarException((Exception?)null);
            }
            finally { if (cmd != null) await cmd.DisposeAsync(); }
        }

        /// <summary>
        /// Lists the firm's campaigns by newest stichtag, with id DESC breaking ties. A missing
        /// campaign table reaches the caller as InventurKampagnenNichtVerfuegbarException.
        /// </summary>
        public async Task<List<InventurKampagne>> GetInventurKampagnenAsync()
        {
            return await KampagnenTabellen(async () =>
            {
                var ctx = GetCtx();
                var list = new List<InventurKampagne>();
                var con = _connectionFactory();
                try
                {
                    await con.OpenAsync();
                    var cmd = con.CreateCommand();
                    try
                    {
                        cmd.CommandText = @"
SELECT * FROM dbo.[inventur_kampagnen]
WHERE firma_id = @firma_id
ORDER BY stichtag DESC, id DESC;";
                        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        var r = await cmd.ExecuteReaderAsync();
                        try
                        {
                            while (await r.ReadAsync())
                                list.Add(SqlModelMapper.Map<InventurKampagne>(r));
                            return list;
                        }
                        finally { if (r != null) await r.DisposeAsync(); }
                    }
                    finally { if (cmd != null) await cmd.DisposeAsync(); }
                }
                finally { if (con != null) await con.DisposeAsync(); }
            });
        }

        /// <summary>
        /// Returns null when the id is unknown or belongs to another firm.
        /// </summary>
        public async Task<InventurKampagne?> GetInventurKampagneAsync(int kampagneId)
        {
            return await KampagnenTabellen(async () =>
            {
                var ctx = GetCtx();
                var con = _connectionFactory();
                try
                {
                    await con.OpenAsync();
                    var cmd = con.CreateCommand();
                    try
                    {
                        cmd.CommandText = "SELECT TOP 1 * FROM dbo.[inventur_kampagnen] WHERE id = @id AND firma_id = @firma_id;";
                        cmd.Parameters.AddWithValue("@id", kampagneId);
                        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        var r = await cmd.ExecuteReaderAsync();
                        try { return await r.ReadAsync() ? SqlModelMapper.Map<InventurKampagne>(r) : null; }
                        finally { if (r != null) await r.DisposeAsync(); }
                    }
                    finally { if (cmd != null) await cmd.DisposeAsync(); }
                }
                finally { if (con != null) await con.DisposeAsync(); }
            });
        }

        /// <summary>
        /// The null check runs inside the wrapper, but ArgumentNullException is no SqlException, so
        /// the filter lets it pass unchanged. FirmaId is then forced to the context firm.
        /// </summary>
        public async Task<InventurKampagne> InsertInventurKampagneAsync(InventurKampagne kampagne)
        {
            return await KampagnenTabellen(async () =>
            {
                if (kampagne == null) throw new ArgumentNullException(nameof(kampagne));
                var ctx = GetCtx();
                kampagne.FirmaId = ctx.firma_id;

                var con = _connectionFactory();
                try
                {
                    await con.OpenAsync();
                    // Fehlende Kampagnentabelle vorher sichtbar machen statt eine
                    // INSERT-Ausnahme über einem unbekannten Objekt zu werfen
                    await KampagnenTabelleMussExistieren(con, TblKampagne);
                    // The insert plan is built only once the table is known to exist.
                    var plan = await _builder.BuildInsertAsync<InventurKampagne>(con, TblKampagne);
                    var cmd = con.CreateCommand();
                    try
                    {
                        cmd.CommandText = plan.Sql;
                        plan.FillParams(cmd, kampagne, ctx);
                        var ne = await cmd.ExecuteScalarAsync();
                        // The scalar returned by the insert plan becomes the new campaign's Id on
                        // the object that is returned.
                        SqlModelMapper.TrySet(kampagne, "Id", Convert.ToInt32(ne));
                        return kampagne;
                    }
                    finally { if (cmd != null) await cmd.DisposeAsync(); }
                }
                finally { if (con != null) await con.DisposeAsync(); }
            });
        }
        #endregion
    }
}
