using System.Collections.Generic;

namespace BribeRio.Installer.Services;

/// <summary>
/// Mittelt den Durchsatz (Bytes/s) ueber ein zeitliches Fenster, damit der
/// Prozent- bzw. Restzeitwert nicht bei jeder Lesefolge nach oben und unten springt.
/// </summary>
public sealed class TempoMesser
{
    private readonly TimeSpan _fenster;
    private readonly Queue<(TimeSpan Zeit, long Bytes)> _proben = new();

    public TempoMesser(TimeSpan? fenster = null)
        => _fenster = fenster ?? TimeSpan.FromSeconds(5);

    /// <summary>Nimmt eine Probe auf. Ältere Proben verfallen, sobald sie weiter
    /// als die Fensterlänge zurückliegen; mindestens zwei bleiben erhalten.</summary>
    public void Probe(TimeSpan zeit, long bytes)
    {
        _proben.Enqueue((zeit, bytes));
        // At least two samples are kept even when older than the window, so a stalled transfer
        // still yields a rate over the longer span.
        while (_proben.Count > 2 && zeit - _proben.Peek().Zeit > _fenster)
            _proben.Dequeue();
    }

    /// <summary>Verwirft alle Proben, etwa wenn ein neuer Schritt beginnt.</summary>
    public void Zuruecksetzen() => _proben.Clear();

    public double BytesProSekunde
    {
        get
        {
            if (_proben.Count < 2) return 0;
            var anfang = _proben.Peek();
            (TimeSpan Zeit, long Bytes) ende = default;
            // Queue has no accessor for its last item, so iterating finds the newest sample.
            foreach (var p in _proben) ende = p;

            var sekunden = (ende.Zeit - anfang.Zeit).TotalSeconds;
            if (sekunden < 0.5) return 0; // zu kurzes Fenster, mittelt noch nichts
            var bytes = ende.Bytes - anfang.Bytes;
            // Example: 10 MB over 5 s gives 2 MB/s. A shrinking byte count gives 0.
            return bytes > 0 ? bytes / sekunden : 0;
        }
    }

    /// <summary>Restzeit aus Bytes und Durchsatz – <c>null</c>, wenn sich nichts sagen lässt
    /// oder sie über einem Tag läge.</summary>
    public static TimeSpan? Restzeit(long geladen, long gesamt, double bytesProSekunde)
    {
        // Loaded bytes above the total, or less than 1 B/s, give no estimate. Ceiling turns 2.1 s
        // into 3 s.
        if (gesamt <= 0 || bytesProSekunde < 1 || geladen > gesamt) return null;
        var sekunden = (gesamt - geladen) / bytesProSekunde;
        return sekunden > 86400 ? null : TimeSpan.FromSeconds(System.Math.Ceiling(sekunden));
    }
}
