using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>Misst das gleitende Download-Tempo und berechnet die Restzeit.</summary>
public sealed class TempoMesser
{
    private readonly TimeSpan _fenster;
    private readonly Queue<(TimeSpan Zeit, long Bytes)> _proben = new();

    public TempoMesser(TimeSpan? fenster = null) => _fenster = fenster ?? TimeSpan.FromSeconds(5);

    public void Probe(TimeSpan zeit, long bytes)
    {
        _proben.Enqueue((zeit, bytes));
        // At least two samples are always kept, so a long pause still leaves a rate base.
        while (_proben.Count > 2 && zeit - _proben.Peek().Zeit > _fenster)
            _proben.Dequeue();
    }

    public void Zuruecksetzen() => _proben.Clear();

    public double BytesProSekunde
    {
        get
        {
            if (_proben.Count < 2) return 0;
            var erste = _proben.Peek();
            var letzte = _proben.Last();
            var sekunden = (letzte.Zeit - erste.Zeit).TotalSeconds;
            // Under half a second of spread gives too noisy a rate, so 0 is reported.
            if (sekunden < 0.5) return 0;
            var bytes = letzte.Bytes - erste.Bytes;
            return bytes > 0 ? bytes / sekunden : 0;
        }
    }

    public static TimeSpan? Restzeit(long geladen, long gesamt, double bytesProSekunde)
    {
        // Returns null for unknown total, under 1 B/s, or overshoot; 10 MB left at 1 MB/s gives 10
        // s.
        if (gesamt <= 0 || bytesProSekunde < 1.0 || geladen > gesamt) return null;
        var rest = (gesamt - geladen) / bytesProSekunde;
        // Written as !(rest > 86400) so that anything beyond a day is dropped as null.
        return !(rest > 86400) ? TimeSpan.FromSeconds(Math.Ceiling(rest)) : null;
    }
}
