/*
 * Watches one company's rows in a SQL Server table through query notifications and reports which
 * row ids were inserted, updated or deleted. Start takes a shared listener reference, loads an
 * id-to-row-version cache without raising events, and registers a SqlDependency. A dependency
 * fires only once, so each notification registers again. Data changes set a pending flag, and
 * HandlePendingChangesAsync merges these flags under a semaphore into reloads of the snapshot.
 * Each reload is compared with the cache, the cache is replaced, and Delta plus the matching
 * per-kind events are raised. Failed reloads are tried again after a delay.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlDependency
{
    public sealed class SqlTableDependencyWatcher : IDisposable
    {
        private readonly string _cs;
        private readonly int _firmaId;
        private readonly string _tableName;
        private readonly string _firmaColumnName;
        private readonly string _rowverColumnName;
        private readonly string _pkColumnName;

        // Steuerung
        private int _started;                 // Atomic 0/1
        /// <summary>
        /// Checked by loops and handlers so that background work stops after Dispose.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Replaced on every registration, and only the newest dependency keeps the handler
        /// attached.
        /// </summary>
        private Microsoft.Data.SqlClient.SqlDependency _dep;
        /// <summary>
        /// Lets at most one delayed re-register wait at a time.
        /// </summary>
        private int _reRegisterScheduled;     // Atomic-Gate
        private int _retryScheduled;          // Atomic-Gate
        /// <summary>
        /// Set to 1 whenever a reload is needed. HandlePendingChangesAsync clears it before each
        /// pass and loops again if it was set meanwhile.
        /// </summary>
        private int _pending;                 // „Änderung wartet“

        // Lock gegen parallele Verarbeitung
        private readonly SemaphoreSlim _changeLock = new(1, 1);

        // RowVer-Cache: pkId -> RowVer
        private readonly Dictionary<int, string> _rowverCache = new();

        // Events
        public event EventHandler Changed;
        public event EventHandler<SqlTableDeltaEventArgs> Delta;
        public event EventHandler<SqlTableDeltaEventArgs> Inserted;
        public event EventHandler<SqlTableDeltaEventArgs> Updated;
        public event EventHandler<SqlTableDeltaEventArgs> Deleted;

        // ---------------- Konstruktor ----------------

        public SqlTableDependencyWatcher(
            string connectionString,
            int firmaId,
            string tableName,
            string firmaColumnName = "firma_id",
            string rowverColumnName = "RowVer",
            string pkColumnName = "id")
        {
            // Table and column names are stored as given and placed into SQL through Ident. Only
            // the company id is passed as a parameter.
            _cs = connectionString;
            _firmaId = firmaId;
            _tableName = tableName;
            _firmaColumnName = firmaColumnName;
            _rowverColumnName = rowverColumnName;
            _pkColumnName = pkColumnName;
        }

        /// <summary>
        /// Row versions are compared as hex strings, so bytes 0x00 0x1F become "001F". A null array
        /// becomes an empty key.
        /// </summary>
        private static string RowVerKey(byte[] rv) => rv == null ? "" : Convert.ToHexString(rv);

        /// <summary>
        /// Doubles each closing bracket so the name stays inside its bracket quoting: a]b becomes
        /// a]]b.
        /// </summary>
        private static string Ident(string name) => name?.Replace("]", "]]");

        // ---------------- Start ----------------

        public void Start()
        {
            // Only the first call gets past this point. Because Dispose also sets the flag, Start
            // does nothing after Dispose.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            SqlDependencyManager.Acquire(_cs);
            // This runs in the background, so Start returns before the cache is loaded or the
            // dependency is registered.
            _ = RegisterWithRetryAsync(initialLoad: true);
        }

        // ---------------- Dispose ----------------

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Unhooking keeps late notifications from the old dependency from reaching this
                // instance.
                if (_dep != null)
                    _dep.OnChange -= Dep_OnChange;
            }
            catch {}

            try { _dep = null; } catch {}
            try { _changeLock.Dispose(); } catch {}

            // Releases the shared listener reference taken in Start, only when Start acquired it.
            if (Interlocked.Exchange(ref _started, 1) == 1)
                SqlDependencyManager.Release(_cs);
        }

        // ---------------- Register & Retry ----------------

        private async Task RegisterWithRetryAsync(bool initialLoad)
        {
            // Allows up to five attempts and waits 1, 2, 3, 4 and then 5 seconds after each
            // failure. After the fifth failure the loop ends with no registration.
            for (int attempt = 1; attempt <= 5 && !_disposed; attempt++)
            {
                try
                {
                    // The initial load sits inside the try, so a failed load is tried again
                    // together with the registration.
                    if (initialLoad)
                    {
                        // Initial-Cache: KEINE Events/ApplyDelta beim Start
                        await RefreshCacheAndRaiseDeltaAsync(raiseEvents: false).ConfigureAwait(false);
                    }

                    await RegisterAsync().ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    _ = ex;
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(5, attempt))).ConfigureAwait(false);
                }
            }
        }

        private async Task RegisterAsync()
        {
            if (_disposed) return;

            // Wichtig: Einen NEUEN Connection/Command für SqlDependency-Registrierung verwenden.
            // Den Connection/Command unbedingt vollständig disposen, sonst gibt es Pooling-/Transaction-Kollisionen.
            await using var con = new SqlConnection(_cs);
            // Registration uses its own connection, which is disposed when the method returns.
            await con.OpenAsync().ConfigureAwait(false);

            await using var cmd = con.CreateCommand();
            cmd.CommandType = CommandType.Text;
            // Query notifications need an explicit column list and a two-part table name, so the
            // query uses dbo and names its columns.
            cmd.CommandText = $@"
                                SELECT [{Ident(_pkColumnName)}], [{Ident(_rowverColumnName)}]
                                FROM dbo.[{Ident(_tableName)}]
                                WHERE [{Ident(_firmaColumnName)}] = @fid;";

            cmd.Parameters.Add(new SqlParameter("@fid", SqlDbType.Int) { Value = _firmaId });
            // Clears any earlier notification request before the new SqlDependency attaches its
            // own to the command.
            cmd.Notification = null;

            // Wichtig: alte Dependency entfernen, sonst kann sie isoliert/wiederverwendet werden
            if (_dep != null)
            {
                try { _dep.OnChange -= Dep_OnChange; } catch {}
                _dep = null;
            }

            // The dependency must exist before the command runs, because running the command
            // creates the subscription.
            _dep = new Microsoft.Data.SqlClient.SqlDependency(cmd);
            _dep.OnChange += Dep_OnChange;

            // CommandBehavior.SingleResult ist sauberer
            await using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SingleResult).ConfigureAwait(false);
            // The rows are read and discarded. Only LoadSnapshotAsync fills the cache.
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                _ = r.GetInt32(0);
                _ = (byte[])r[1];
            }
        }

        // ---------------- OnChange Handler ----------------

        private void Dep_OnChange(object sender, SqlNotificationEventArgs e)
        {
            try
            {
                // The catch below keeps all exceptions inside the notification callback.
                if (_disposed) return;

                // Ungültige Abfrage: nicht sofort neu registrieren (Endlosschleife!)
                if (e.Info == SqlNotificationInfo.Invalid)
                {
                    // An invalid query leads only to the delayed, gated re-register.
                    ScheduleReregisterDelayed();
                    return;
                }

                // Exakt 1x registrieren, sofort
                _ = RegisterWithRetryAsync(initialLoad: false);

                // Nur bei Data-Notifications COALESCEN und EINMAL Delta ausführen
                if (e.Type == SqlNotificationType.Change)
                {
                    // The flag is set before the task starts, so a reload that is already running
                    // can pick up this change if the new task finds the lock taken.
                    Interlocked.Exchange(ref _pending, 1);
                    // Other notification types, such as subscription results, only register again
                    // and start no reload.
                    _ = Task.Run(HandlePendingChangesAsync);
                }
            }
            catch (Exception)
            {
            }
        }

        // ---------------- Re-Register koalesziert ----------------

        private void ScheduleReregisterDelayed()
        {
            // Further Invalid notifications that arrive while a re-register is waiting are
            // dropped.
            if (Interlocked.Exchange(ref _reRegisterScheduled, 1) == 1)
                return;

            // WICHTIG: KEIN Close/Reopen der ursprünglichen Connection-Instanz,
            // sondern neuer Register-Aufruf (der legt eine NEUE Connection an).
            _ = Task.Run(async () =>
            {
                try
                {
                    // The 15-second wait stops an invalid query from registering again in a tight
                    // loop.
                    await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                    await RegisterWithRetryAsync(initialLoad: false).ConfigureAwait(false);
                }
                finally
                {
                    // The gate reopens in finally, even when registration throws.
                    Interlocked.Exchange(ref _reRegisterScheduled, 0);
                }
            });
        }

        // Retry NUR für Fehlerfälle (kein Reregister-Antrieb)
        private void ScheduleRetryDelayed()
        {
            if (_disposed) return;

            if (Interlocked.Exchange(ref _retryScheduled, 1) == 1)
                return;

            _ = Task.Run(async () =>
            {
                // The gate reopens right after the delay, so a failure in the reload that follows
                // can schedule the next retry.
                try { await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false); }
                finally { Interlocked.Exchange(ref _retryScheduled, 0); }

                if (_disposed) return;

                // Sets the flag so that the handler runs at least one pass.
                Interlocked.Exchange(ref _pending, 1);
                try { await HandlePendingChangesAsync().ConfigureAwait(false); }
                catch (Exception) { }
            });
        }

        // ---------------- Pending/Coalesce ----------------

        private async Task HandlePendingChangesAsync()
        {
            // WaitAsync(0) does not block. If a reload already holds the lock, this call returns
            // and relies on that run seeing the pending flag.
            if (!await _changeLock.WaitAsync(0).ConfigureAwait(false))
                return;

            try
            {
                do
                {
                    // The flag is cleared before the reload, so notifications that arrive during
                    // it set it again and cause exactly one more pass. Three notifications during
                    // one pass still give only one extra pass.
                    Interlocked.Exchange(ref _pending, 0);
                    try
                    {
                        await RefreshCacheAndRaiseDeltaAsync(raiseEvents: true).ConfigureAwait(false);

                        // Changed fires after every successful pass, even when no rows differed.
                        var handler = Changed;
                        handler?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception)
                    {
                        // On failure the flag is set again and a delayed retry is scheduled. The
                        // return still passes through finally, which releases the lock.
                        Interlocked.Exchange(ref _pending, 1);
                        ScheduleRetryDelayed();
                        return;
                    }
                }
                while (Interlocked.Exchange(ref _pending, 0) == 1 && !_disposed);
            }
            finally
            {
                _changeLock.Release();
            }
        }

        // ---------------- Delta Engine ----------------

        private async Task RefreshCacheAndRaiseDeltaAsync(bool raiseEvents)
        {
            if (_disposed) return;

            // The snapshot is loaded on a fresh connection with the same query used for
            // registration.
            var snapshot = await LoadSnapshotAsync().ConfigureAwait(false);

            var idsNow = snapshot.Keys.ToHashSet();
            var idsOld = _rowverCache.Keys.ToHashSet();

            // Example: a cache of {1:A, 2:B} and a snapshot of {2:C, 3:D} give deleted [1],
            // inserted [3], and updated [2] because row 2's version changed.
            var deleted = idsOld.Except(idsNow).ToList();
            var inserted = idsNow.Except(idsOld).ToList();

            var updated = new List<int>();
            foreach (var id in idsNow.Intersect(idsOld))
            {
                var newRv = snapshot[id];
                if (!_rowverCache.TryGetValue(id, out var oldRv) || !string.Equals(oldRv, newRv, StringComparison.Ordinal))
                    updated.Add(id);
            }

            // The cache is replaced as a whole, so after each successful load it matches that
            // snapshot.
            _rowverCache.Clear();
            foreach (var kv in snapshot)
                _rowverCache[kv.Key] = kv.Value;

            // The initial load stops here, so rows that exist at start are never reported as
            // inserted.
            if (!raiseEvents)
                return;

            // A reload with no differences raises nothing, not even Delta.
            if (inserted.Count == 0 && updated.Count == 0 && deleted.Count == 0)
                return;

            var args = new SqlTableDeltaEventArgs(_tableName, inserted, updated, deleted);

            // All events share one args object. Delta fires first, then only the kinds that have
            // ids.
            Delta?.Invoke(this, args);
            if (args.InsertedIds.Count > 0) Inserted?.Invoke(this, args);
            if (args.UpdatedIds.Count > 0) Updated?.Invoke(this, args);
            if (args.DeletedIds.Count > 0) Deleted?.Invoke(this, args);
        }

        private async Task<Dictionary<int, string>> LoadSnapshotAsync()
        {
            await using var con = new SqlConnection(_cs);
            await con.OpenAsync().ConfigureAwait(false);

            await using var cmd = con.CreateCommand();
            cmd.CommandType = CommandType.Text;
            // Same query as the registration, so the snapshot covers exactly the rows the
            // notification watches.
            cmd.CommandText = $@"
SELECT [{Ident(_pkColumnName)}], [{Ident(_rowverColumnName)}]
FROM dbo.[{Ident(_tableName)}]
WHERE [{Ident(_firmaColumnName)}] = @fid;";

            cmd.Parameters.Add(new SqlParameter("@fid", SqlDbType.Int) { Value = _firmaId });

            var dict = new Dictionary<int, string>();

            await using var r = await cmd.ExecuteReaderAsync(CommandBehavior.SingleResult).ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
            {
                var id = r.GetInt32(0);
                var rv = (byte[])r[1];
                dict[id] = RowVerKey(rv);
            }

            return dict;
        }
    }
}
