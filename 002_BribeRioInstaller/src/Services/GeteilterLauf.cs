namespace BribeRio.Installer.Services;

/// <summary>
/// Ein Vorgang, den mehrere gleichzeitig brauchen, der aber nur einmal laufen soll: ein zweiter Aufruf wartet auf den laufenden oder nimmt dessen noch gültiges
/// Ergebnis, statt einen eigenen anzulegen.
/// </summary>
public sealed class GeteilterLauf<T>
{
    private readonly Func<Task<T>> _starten;
    private readonly System.TimeSpan _wartefrist;
    private readonly System.TimeSpan _gueltig;
    private readonly System.TimeSpan _haengtNach;
    private readonly Func<System.DateTime> _jetzt;

    private Task<T>? _lauf;
    private System.DateTime _beginn;
    private System.DateTime _ende;
    private readonly object _sperre = new();

    /// <summary>
    /// Legt den geteilten Lauf an: <paramref name="wartefrist"/> ab dem Start begrenzt das Abwarten, <paramref name="gueltig"/> die Zeit, die ein fertiges
    /// Ergebnis nach dem Ende noch gilt, und nach <paramref name="haengtNach"/> gilt ein unfertiger Lauf als hängend und wird neu gestartet.
    /// </summary>
    public GeteilterLauf(Func<Task<T>> starten, TimeSpan wartefrist, TimeSpan gueltig, TimeSpan haengtNach, Func<System.DateTime>? jetzt = null)
    {
        _starten = starten ?? throw new System.ArgumentNullException(nameof(starten));
        _wartefrist = wartefrist;
        _gueltig = gueltig;
        _haengtNach = haengtNach;
        // A clock passed in here replaces UtcNow for every start, end and deadline reading.
        _jetzt = jetzt ?? (() => System.DateTime.UtcNow);
    }

    /// <summary>Wie oft dieser Vorgang wirklich gestartet wurde: der Beweis, dass mehrere Aufrufer sich denselben Lauf teilen statt jeder einen anzulegen.</summary>
    public int Starts { get; private set; }

    /// <summary>Einen fertigen Lauf verwerfen, damit der nächste Aufruf neu startet; ein noch laufender bleibt.</summary>
    public void Verwerfen()
    {
        lock (_sperre)
        {
            // A run still in progress is left alone, so its waiting callers keep sharing it.
            if (_lauf?.IsCompleted == true) _lauf = null;
        }
    }

    /// <summary>
    /// Den Lauf starten oder den schon laufenden abwarten, höchstens bis zum Ende der Wartefrist ab seinem Start. Ist er dann nicht erfolgreich fertig, kommt
    /// <c>false</c> zurück, ohne ihn abzubrechen: der nächste Aufruf wartet wieder auf denselben.
    /// </summary>
    public async Task<(bool Fertig, T? Wert)> AbwartenAsync(System.Threading.CancellationToken ct)
    {
        Task<T> lauf;
        System.DateTime fristende;
        lock (_sperre)
        {
            var jetzt = _jetzt();
            // A failed or cancelled run restarts at once. A success still marked MaxValue counts
            // as fresh until its continuation records the end. A run older than the hang limit is
            // replaced, but the old task is not stopped.
            var neu = _lauf is null || _lauf.IsFaulted || _lauf.IsCanceled
                   || (_lauf.IsCompletedSuccessfully && _ende != System.DateTime.MaxValue && jetzt - _ende > _gueltig)
                   || (!_lauf.IsCompleted && jetzt - _beginn > _haengtNach);
            if (neu)
            {
                _beginn = jetzt;
                _ende = System.DateTime.MaxValue;
                Starts++;
                // Task.Run keeps the starter's synchronous part out of the lock.
                var start = Task.Run(_starten); _lauf = start;
                //   Das Ende vermerkt die Fortsetzung, nicht erst ein folgendes Abwarten.
                _lauf.ContinueWith(_ => { lock (_sperre) { if (ReferenceEquals(_lauf, start)) _ende = _jetzt(); } }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            lauf = _lauf!;
            // The deadline counts from the run's start, so later callers wait less. Once it has
            // passed they do not wait at all.
            fristende = _beginn + _wartefrist;
        }
        if (!lauf.IsCompleted)
        {
            var rest = fristende - _jetzt();
            // WhenAny never throws for a faulted run. Cancellation ends the delay, and the next
            // line turns it into an exception.
            if (rest > System.TimeSpan.Zero) await Task.WhenAny(lauf, Task.Delay(rest, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }
        // A fault yields false here, and the next call starts a new run.
        return lauf.IsCompletedSuccessfully ? (true, lauf.Result) : (false, default);
    }
}
