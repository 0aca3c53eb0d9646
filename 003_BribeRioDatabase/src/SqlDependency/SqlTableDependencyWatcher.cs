using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlDependency;

/// <summary>
/// This class watches one table's rows for one firma value and keeps an id → rowversion-hex map.
/// After each compare it raises Delta, Inserted, Updated and Deleted, followed by Changed.
/// </summary>
public sealed class SqlTableDependencyWatcher : IDisposable
{
    private readonly string _cs;
    private readonly int _firmaId;
    private readonly string _tableName;
    private readonly string _firmaColumnName;
    private readonly string _rowverColumnName;
    private readonly string _pkColumnName;

    // 0/1 for one-time start
    private int _started = 0;
    /// <summary>
    /// This field is read without a lock by notification callbacks and background tasks.
    /// </summary>
    private volatile bool _disposed = false;

    /// <summary>
    /// With a count of (1, 1) and WaitAsync(0), at most one compare runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _changeLock = new(1, 1);

    //1 = registration loop running, 0 = idle (atomic)
    private int _anmeldungLaeuft = 0;
    // 1 = the loop should go around again (another notification arrived)
    private int _anmeldungAngefordert = 0;

    private Microsoft.Data.SqlClient.SqlDependency? _dep;

    // ThreadPool retry guard (0/1)
    private int _retryScheduled = 0;

    // Cache for rowver comparison (id -> rowver)
    private readonly Dictionary<int, string> _rowverCache = new();

    // True once the cache holds the current DB state. Until then the next
    // registration refreshes the cache quietly — so deltas cover changes made
    // during the downtime after a (re)start as well.
    private bool _zwischenspeicherGefuellt;

    // Consecutive declines by SqlDependency.
    private int _abgelehnt = 0;

    // 1 = a notification arrived that was not handled yet.
    private int _pending = 0;

    // ---------- Logging ----------
    // Failed registrations are retried with a growing wait (see Wartezeit),
    // and only the first failure and every 20th after it is logged
    // (see Protokollieren), so an unavailable database does not flood the log.

    /// <summary>Einzeilige Protokollmeldungen des Wächters.</summary>
    public static event Action<string>? Protokoll;

    /// <summary>Meldet eine Zeile; Fehler der Empfänger werden verschluckt.</summary>
    internal static void Melde(string text)
    {
        try { Protokoll?.Invoke(text); }
        catch { /* Protokollzeile darf die Echtzeitprüfung nicht stören. */ }
    }

    public event EventHandler? Changed;
    public event EventHandler<SqlTableDeltaEventArgs>? Delta;
    public event EventHandler<SqlTableDeltaEventArgs>? Inserted;
    public event EventHandler<SqlTableDeltaEventArgs>? Updated;
    public event EventHandler<SqlTableDeltaEventArgs>? Deleted;

    public SqlTableDependencyWatcher(
        string connectionString,
        int firmaId,
        string tableName,
        string firmaColumnName = "firma_id",
        string rowverColumnName = "RowVer",
        string pkColumnName = "id")
    {
        _cs = connectionString;
        _firmaId = firmaId;
        _tableName = tableName;
        _firmaColumnName = firmaColumnName;
        _rowverColumnName = rowverColumnName;
        _pkColumnName = pkColumnName;
    }

    // ---------- Helpers ----------

    private static string RowVerKey(byte[]? rv)
    {
        if (rv == null) return "";
        // Hex text makes byte arrays comparable by value. For example, bytes 00 00 07 D1 give
        // "000007D1".
        return Convert.ToHexString(rv); // safe & fast
    }

    /// <summary>Escapes a name for use inside square brackets in SQL.</summary>
    private static string? QuoteIdentifier(string? name)
    {
        // Doubling ] keeps a name that contains ] inside its brackets. For example, a]b becomes
        // [a]]b].
        return name?.Replace("]", "]]");
    }

    /// <summary>
    /// Wartezeit vor dem N-ten Versuch (N ≥ 1): sofort 1 s, dann 2/5/10 s,
    /// ab der 5. Fehlanmeldung alle 30 s.
    /// </summary>
    public static TimeSpan Wartezeit(int versuch)
    {
        // Zero or negative attempts also give 1 s, and attempt 5 and above give 30 s.
        return versuch switch
        {
            <= 1 => TimeSpan.FromSeconds(1),
            2 => TimeSpan.FromSeconds(2),
            3 => TimeSpan.FromSeconds(5),
            4 => TimeSpan.FromSeconds(10),
            _ => TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>Erster Fehlschlag und danach jeder 20. (etwa alle 10 Minuten bei 30-s-Wartezeit).</summary>
    internal static bool Protokollieren(int versuch)
    {
        return versuch == 1 || versuch % 20 == 0;
    }

    // ---------- Start / Dispose ----------

    public void Start()
    {
        // Only the first call acquires. A second Start would otherwise count this connection twice
        // in the manager.
        if (Interlocked.Exchange(ref _started, 1) == 1)
            return;

        SqlDependencyManager.Acquire(_cs);

        // Anmelden und Abgleichen im Hintergrund.
        _ = AnmeldenUndAbgleichenAsync();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // _disposed is set first, so running loops and handlers stop at their next check. Because
        // _started is left at 1, a later Start returns at once.
        _disposed = true;

        try
        {
            // Unhooking ensures that late notifications from the current registration never reach
            // this instance.
            if (_dep != null) _dep.OnChange -= Dep_OnChange;
        }
        catch { }

        try { _dep = null; } catch { }

        if (Interlocked.Exchange(ref _started, 1) == 1)
            SqlDependencyManager.Release(_cs);
    }

    // ---------- Registration + initial sync ----------

    /// <summary>
    /// Serialisiert Anmeldung und Abgleich und hält den Ablauf beim Leben.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><c>_anmeldungLaeuft</c> (1/0) serialisieren – genau ein Lauf zur selben Zeit.</item>
    /// <item><c>_anmeldungAngefordert</c> halten, wenn ein Wechsel während der Anmeldung kommt;
    /// Lauf dreht nach; so kein Wechsel verloren, keine Stapelung.</item>
    /// <item>Nach jeder Anmeldung folgt ein Abgleich.</item>
    /// </list>
    /// Dispose während der Anmeldung: Nachprüfung → beendet.
    /// </remarks>
    private async Task AnmeldenUndAbgleichenAsync()
    {
        // The request is set before trying to become the runner, so a loop that is already running
        // sees it at its next while test.
        Interlocked.Exchange(ref _anmeldungAngefordert, 1);
        if (Interlocked.Exchange(ref _anmeldungLaeuft, 1) == 1)
            return; // Eine Anmeldung läuft schon: sie dreht wegen der Anforderung eine weitere Runde.

        try
        {
            // Exchanging to 0 consumes the request before the round. A notification during the
            // round sets it to 1 again and causes one more round, not a second loop.
            while (!_disposed && Interlocked.Exchange(ref _anmeldungAngefordert, 0) == 1)
            {
                await AnmeldenMitWiederholungAsync().ConfigureAwait(false);

                if (_disposed) return;

                // Nach jeder Anmeldung abgleichen: erfasst Wechsel, die zwischen
                // zwei Anmeldungen lagen.
                Interlocked.Exchange(ref _pending, 1);
                await HandlePendingChangesAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // Ausnahmen nicht weiterreichen; niemand wartet auf diesen Task.
        }
        finally
        {
            // The flag is cleared before the re-check below. A request that arrives after the last
            // loop test but before this reset is caught by that re-check instead of being left
            // unanswered.
            Interlocked.Exchange(ref _anmeldungLaeuft, 0);
        }

        // Kam eine Anforderung nach dem letzten Schleifendurchlauf, erneut anmelden.
        if (!_disposed && Volatile.Read(ref _anmeldungAngefordert) == 1)
            _ = AnmeldenUndAbgleichenAsync();
    }

    /// <summary>
    /// Meldet die Abfrage an und zieht bei erfolgreicher Anmeldung den Abgleich nach.
    /// Schlägt die Anmeldung fehl: so lange erneut versuchen, bis sie gelingt oder der
    /// Melder endet.
    /// </summary>
    /// <remarks>
    /// Zwischen den Versuchen von 1 s auf bis zu 30 s.
    /// </remarks>
    private async Task AnmeldenMitWiederholungAsync()
    {
        // The attempt count starts at 1 on every call, so the waits start again from 1 s after
        // each successful registration.
        int versuch = 1;
        while (!_disposed)
        {
            try
            {
                // Der Empfänger für Datenbankmeldungen muss laufen;
                // die Verwaltung startet ihn bei ≥1 laufender Beobachtung.
                if (!SqlDependencyManager.SicherGestartet(_cs))
                    throw new InvalidOperationException("Der Empfänger für Datenbankmeldungen (SqlDependency) läuft nicht.");

                // Erster Lauf: Zwischenspeicher füllen.
                if (!_zwischenspeicherGefuellt)
                {
                    // Still abgleichen (raiseEvents: false), ohne Ereignisse.
                    await RefreshCacheAndRaiseDeltaAsync(raiseEvents: false).ConfigureAwait(false);
                    // This is set only after the silent compare succeeds. If that compare throws,
                    // the next attempt fills the cache again.
                    _zwischenspeicherGefuellt = true;
                }

                // Danach anmelden; Änderungen seit dem Abgleich erfasst der
                // anschließende Abgleich des Aufrufers.
                await RegisterAsync().ConfigureAwait(false);

                // For example, success on attempt 3 logs "after 3 attempts". A success on the
                // first attempt logs nothing.
                if (versuch > 1)
                    Melde($"Echtzeit {_tableName}: wieder angemeldet (nach {versuch} Versuchen).");
                return;
            }
            catch (Exception ex)
            {
                if (_disposed) return;

                var warten = Wartezeit(versuch);
                // Nur den ersten Fehlschlag und danach jeden 20. protokollieren.
                if (Protokollieren(versuch))
                    Melde($"Echtzeit {_tableName}: Anmeldung fehlgeschlagen (Versuch {versuch}), neuer Versuch in {warten.TotalSeconds:0} s: {ex.Message}");

                // The delay has no cancellation, so a Dispose during the wait is noticed only
                // after it ends, up to 30 s later.
                await Task.Delay(warten).ConfigureAwait(false);
            }

            versuch++;
        }
    }
    
    private async Task RegisterAsync()
    {
        if (_disposed) return;
        
        await using var con = new SqlConnection(_cs);
        await con.OpenAsync().ConfigureAwait(false);
        
        await using var cmd = con.CreateCommand();
        cmd.CommandType = System.Data.CommandType.Text;
        
        // Die Abfrage muss den Regeln für Abfragebenachrichtigungen genügen
        // (explizite Spalten, zweiteiliger Tabellenname).
        cmd.CommandText = $@"
                                SELECT [{QuoteIdentifier(_pkColumnName)}], [{QuoteIdentifier(_rowverColumnName)}]
                                FROM dbo.[{QuoteIdentifier(_tableName)}]
                                WHERE [{QuoteIdentifier(_firmaColumnName)}] = @fid;";

        cmd.Parameters.Add(new SqlParameter("@fid", System.Data.SqlDbType.Int) { Value = _firmaId });
        
        cmd.Notification = null;
        
        // The old dependency is unhooked before the new one is attached. Its late notifications
        // would also fail the ReferenceEquals check in Dep_OnChange.
        if (_dep != null)
        {
            try { _dep.OnChange -= Dep_OnChange; }
            catch { }
            _dep = null;
        }
        
        var dep = new Microsoft.Data.SqlClient.SqlDependency(cmd);
        dep.OnChange += Dep_OnChange;
        _dep = dep;
        
        // Die Benachrichtigung wird erst beim Ausführen der Abfrage angemeldet.
        await using var r = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleResult)
            .ConfigureAwait(false);

        // Rows are read to the end and discarded. The snapshot used for comparison comes from
        // LoadSnapshotAsync.
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            _ = r.GetInt32(0);
            _ = (byte[])r[1];
        }
    }

    // ---------- SQL events ----------

    private void Dep_OnChange(object sender, SqlNotificationEventArgs e)
    {
        try
        {
            if (_disposed) return;
            
            // Meldungen von einer abgelösten SqlDependency-Instanz ignorieren.
            if (!ReferenceEquals(sender, _dep)) return;
            
            // Anmeldung abgelehnt: nach einer Wartezeit erneut anmelden.
            if (e.Type == SqlNotificationType.Subscribe)
            {
                // Erste und jede 20. Ablehnung in Folge protokollieren.
                var versucheErstmalig = Interlocked.Increment(ref _abgelehnt);
                // The decline count also selects the wait. For example, a third decline in a row
                // waits 5 s and the fifth waits 30 s.
                if (Protokollieren(versucheErstmalig))
                    Melde($"Echtzeit {_tableName}: Datenbank lehnt die Anmeldung ab ({e.Info}, {e.Source}).");

                // The wait runs on the thread pool so that the notification callback returns at
                // once.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(Wartezeit(versucheErstmalig)).ConfigureAwait(false);
                    if (_disposed) return;
                    await AnmeldenUndAbgleichenAsync().ConfigureAwait(false);
                });
                return;
            }

            // Keine Ablehnung: Zähler zurücksetzen.
            Interlocked.Exchange(ref _abgelehnt, 0);

            // Fehler der Datenbank: die Anmeldung ist verloren.
            if (e.Info == SqlNotificationInfo.Error)
                Melde($"Echtzeit {_tableName}: Verbindung zur Datenbank unterbrochen ({e.Source}), melde neu an.");

            // Jede Benachrichtigung gilt nur einmal: neu anmelden und abgleichen.
            // Die Schleife des Wächters serialisiert das.
            _ = AnmeldenUndAbgleichenAsync();
        }
        catch (Exception)
        {
            // nie in die Datenbankschicht werfen
        }
    }

    private void ScheduleRetryDelayed()
    {
        if (_disposed) return;

        // At most one delayed retry waits at a time. Further failures during the 15 s wait add
        // nothing.
        if (Interlocked.Exchange(ref _retryScheduled, 1) == 1)
            return;

        _ = Task.Run(async () =>
        {
            // The guard is reset before the compare runs, so if that compare fails it can schedule
            // the next retry.
            try { await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref _retryScheduled, 0); }

            if (_disposed) return;

            Interlocked.Exchange(ref _pending, 1);

            try { await HandlePendingChangesAsync().ConfigureAwait(false); }
            catch (Exception) { /* silent */ }
        });
    }

    /// <summary>
    /// Work off pending notifications without lost updates.
    /// </summary>
    /// <remarks>
    /// Wer eine Meldung hat, setzt die Pending-Meldung auf 1 (atomar).
    /// Der Arbeitsthread setzt sie vor jedem Abgleich auf 0 und wiederholt,
    /// solange sie inzwischen wieder 1 wurde. Läuft schon ein Abgleich,
    /// kehrt der Aufruf sofort zurück.
    /// </remarks>
    private async Task HandlePendingChangesAsync()
    {
        if (_disposed) return;

        // WaitAsync(0) never waits. If a compare is running, this call returns, and the running
        // loop picks up _pending = 1 at its while test.
        if (!await _changeLock.WaitAsync(0).ConfigureAwait(false))
            return; // already running

        try
        {
            do
            {
                // Pending-Meldung zurücksetzen; neue Meldungen setzen sie wieder auf 1.
                Interlocked.Exchange(ref _pending, 0);

                try
                {
                    // Delta ermitteln und melden.
                    await RefreshCacheAndRaiseDeltaAsync(raiseEvents: true).ConfigureAwait(false);
                    // Danach die allgemeine Änderungsmeldung.
                    Changed?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                    // Silent, aber:
                    // • die Pending-Meldung bleibt auf 1, damit nichts verloren geht;
                    // • der Retry kommt auch ohne weitere Änderungsmeldung.
                    Interlocked.Exchange(ref _pending, 1);
                    // After a failure, the lock is released by the finally block and the next
                    // attempt comes from the 15 s retry, even if no further notification arrives.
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

    // ---------- Cache & delta ----------

    private async Task RefreshCacheAndRaiseDeltaAsync(bool raiseEvents)
    {
        if (_disposed) return;

        var neu = await LoadSnapshotAsync().ConfigureAwait(false);

        // For example, cache {1:A, 2:B} and snapshot {2:C, 3:D} give deleted [1], inserted [3] and
        // updated [2].
        var alteIds = _rowverCache.Keys.ToHashSet();
        var neuIds = neu.Keys.ToHashSet();

        var deletedIds = alteIds.Except(neuIds).ToList();
        var insertedIds = neuIds.Except(alteIds).ToList();

        var updatedIds = new List<int>();

        foreach (var id in neuIds.Intersect(alteIds))
        {
            var neuVer = neu[id];
            if (!_rowverCache.TryGetValue(id, out var alteVer) ||
                !string.Equals(alteVer, neuVer, StringComparison.Ordinal))
            {
                updatedIds.Add(id);
            }
        }

        // Set cache
        _rowverCache.Clear();
        // The cache is replaced even when raiseEvents is false, so the silent first fill sets the
        // baseline for later deltas.
        foreach (var kv in neu) _rowverCache[kv.Key] = kv.Value;

        if (!raiseEvents) return;
        // Nothing changed: no delta events.
        if (insertedIds.Count == 0 && updatedIds.Count == 0 && deletedIds.Count == 0)
            return;

        var delta = new SqlTableDeltaEventArgs(_tableName, insertedIds, updatedIds, deletedIds);

        // Delta carries all three lists first. The per-kind events that follow receive the same
        // args instance.
        Delta?.Invoke(this, delta);

        if (delta.InsertedIds.Count > 0) Inserted?.Invoke(this, delta);
        if (delta.UpdatedIds.Count > 0) Updated?.Invoke(this, delta);
        if (delta.DeletedIds.Count > 0) Deleted?.Invoke(this, delta);
    }

    private async Task<Dictionary<int, string>> LoadSnapshotAsync()
    {
        await using var con = new SqlConnection(_cs);
        await con.OpenAsync().ConfigureAwait(false);

        await using var cmd = con.CreateCommand();
        cmd.CommandType = System.Data.CommandType.Text;
        cmd.CommandText = $@"
SELECT [{QuoteIdentifier(_pkColumnName)}], [{QuoteIdentifier(_rowverColumnName)}]
FROM dbo.[{QuoteIdentifier(_tableName)}]
WHERE [{QuoteIdentifier(_firmaColumnName)}] = @fid;";

        cmd.Parameters.Add(new SqlParameter("@fid", System.Data.SqlDbType.Int) { Value = _firmaId });

        var dict = new Dictionary<int, string>();

        await using var r = await cmd.ExecuteReaderAsync(System.Data.CommandBehavior.SingleResult)
            .ConfigureAwait(false);

        while (await r.ReadAsync().ConfigureAwait(false))
        {
            int id = r.GetInt32(0);
            byte[]? rv = (byte[])r[1];
            // A repeated id overwrites the earlier entry, so the last row read wins.
            dict[id] = RowVerKey(rv);
        }

        return dict;
    }
}

public sealed class SqlTableDeltaEventArgs : EventArgs
{
    public SqlTableDeltaEventArgs(
        string tableName,
        List<int>? inserted,
        List<int>? updated,
        List<int>? deleted)
    {
        TableName = tableName;
        // A null list becomes empty, so consumers never see null. For example, TotalChanges with
        // lists of 1, 0 and 2 ids is 3.
        InsertedIds = inserted ?? new List<int>();
        UpdatedIds = updated ?? new List<int>();
        DeletedIds = deleted ?? new List<int>();
    }

    public string TableName { get; }
    public IReadOnlyList<int> InsertedIds { get; }
    public IReadOnlyList<int> UpdatedIds { get; }
    public IReadOnlyList<int> DeletedIds { get; }

    public int TotalChanges => InsertedIds.Count + UpdatedIds.Count + DeletedIds.Count;
}
