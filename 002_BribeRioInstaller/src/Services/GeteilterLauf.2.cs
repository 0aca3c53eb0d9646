/*
 * Shares one asynchronous run of a start delegate among all callers. It starts a new run when
 * there is none, the last one failed or was canceled, a successful result is older than the
 * validity span, or the current run has gone on longer than the hang limit. The decision and the
 * swap of the current task happen under one lock. A continuation records the end time only while
 * that task is still current. Callers wait at most until the run's start plus the wait span, then
 * get a success flag and the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Installer.Services;

public sealed class GeteilterLauf<T>
{
    private readonly Func<Task<T>> _starten;
    private readonly TimeSpan _wartefrist;
    private readonly TimeSpan _gueltig;
    private readonly TimeSpan _haengtNach;
    private readonly Func<DateTime> _jetzt;
    private readonly object _sperre = new();

    private Task<T>? _lauf;
    private DateTime _beginn;
    /// <summary>
    /// Holds DateTime.MaxValue while the current run has not yet recorded its end; the staleness
    /// check treats that as not yet ended.
    /// </summary>
    private DateTime _ende;

    public GeteilterLauf(Func<Task<T>> starten, TimeSpan wartefrist, TimeSpan gueltig,
        TimeSpan haengtNach, Func<DateTime>? jetzt = null)
    {
        _starten = starten ?? throw new ArgumentNullException(nameof(starten));
        _wartefrist = wartefrist;
        _gueltig = gueltig;
        _haengtNach = haengtNach;
        _jetzt = jetzt ?? (() => DateTime.UtcNow);
    }

    public int Starts { get; private set; }

    /// <summary>
    /// Only a finished run is dropped, so the next call starts afresh; a run still in progress is
    /// kept and shared.
    /// </summary>
    public void Verwerfen()
    {
        lock (_sperre)
        {
            if (_lauf is { IsCompleted: true })
                _lauf = null;
        }
    }

    public async Task<(bool BisZurFrist, T? Ergebnis)> AbwartenAsync(CancellationToken ct)
    {
        Task<T> lauf;
        DateTime frist;
        lock (_sperre)
        {
            var jetzt = _jetzt();
            // A completed run whose continuation has not stamped _ende yet still counts as fresh,
            // because of the MaxValue check. Example: validity 5 minutes, run ended 12:00, call at
            // 12:06 gives 6 > 5 and a new run.
            var nochEinmalStarten = _lauf is null
                || _lauf.IsFaulted || _lauf.IsCanceled
                || (_lauf.IsCompletedSuccessfully && _ende != DateTime.MaxValue
                    && jetzt - _ende > _gueltig)
                || (!_lauf.IsCompleted && jetzt - _beginn > _haengtNach);
            if (nochEinmalStarten)
            {
                _beginn = jetzt;
                _ende = DateTime.MaxValue;
                Starts++;
                var gestartet = Task.Run(_starten);
                _lauf = gestartet;
                gestartet.ContinueWith(_ =>
                {
                    lock (_sperre)
                    {
                        // A restart may already have replaced _lauf, and the old run must not
                        // overwrite the new run's end time.
                        if (ReferenceEquals(_lauf, gestartet))
                            _ende = _jetzt();
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                   TaskScheduler.Default);
            }
            lauf = _lauf!;
            // The deadline counts from the run's start, not from this call: with a wait span of 10
            // s, a caller joining a run begun 8 s ago waits at most 2 s.
            frist = _beginn + _wartefrist;
        }

        if (!lauf.IsCompleted)
        {
            var rest = frist - _jetzt();
            if (rest > TimeSpan.Zero)
                await Task.WhenAny(lauf, Task.Delay(rest, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }

        return lauf.IsCompletedSuccessfully
            ? (true, lauf.Result)
            : (false, default);
    }
}
