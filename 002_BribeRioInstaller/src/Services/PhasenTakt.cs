using System.Diagnostics;

namespace BribeRio.Installer.Services;

//Laufender Takt für eine Teilphase.
//
//Die Dienste melden nur an festen Stellen, dazwischen liegt nichts. Dieser Takt meldet jede Sekunde einen Zwischenwert, den die Teilphase aus der verstrichenen und der typischen Dauer errechnet.
public sealed class PhasenTakt : IDisposable
{
    private readonly IProgress<(string, double)>? _ziel;
    private readonly string _schluessel;
    private readonly object?[] _werte;
    private readonly Teilphase _phase;
    private readonly TimeSpan _typisch;
    private readonly Stopwatch _uhr = Stopwatch.StartNew();
    private readonly object _sperre = new();
    private readonly Timer? _takt;
    private bool _beendet;

    public PhasenTakt(IProgress<(string, double)>? ziel, string schluessel, Teilphase phase, TimeSpan typisch,
        params object?[] werte)
    {
        _ziel = ziel;
        _schluessel = schluessel;
        _phase = phase;
        _typisch = typisch;
        _werte = werte ?? Array.Empty<object?>();
        if (ziel == null) return;
        // Reports once at once, so the display moves before the first one-second tick.
        Melden();
        _takt = new Timer(_ =>
        {
            Melden();
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private void Melden()
    {
        // The value is worked out before taking the lock so that the lock covers only the check
        // and the report.
        var m = SchrittMeldung.Satz(_schluessel, _phase.NachZeit(_uhr.Elapsed, _typisch), _werte);
        lock (_sperre)
        {
            // Checked under the lock, so once Dispose has returned no timer callback that is
            // already running can still report.
            if (_beendet) return;
            SchrittMeldungen.Melden(_ziel, m);
        }
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed, because Timer.Dispose does not wait for
        // callbacks that have already started.
        lock (_sperre) { _beendet = true; }
        _takt?.Dispose();
    }
}
