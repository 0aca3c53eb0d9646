using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Merkt sich Firmen, deren Mahnschutz im Rückfallbetrieb läuft; <see cref="Stand"/> zählt jede Änderung.
/// </summary>
public static class MahnSchutzRueckfall
{
    /// <summary>
    /// The counter only moves on an actual add or removal, so comparing two readings shows whether
    /// the set changed.
    /// </summary>
    private static int _stand;

    public static int Stand => Volatile.Read(ref _stand);

    public static void Melde(int firmaId)
    {
        // Non-positive IDs are ignored. Reporting a firm twice keeps its first time and does not
        // move the counter.
        if (firmaId <= 0) return;
        if (Beobachtet.TryAdd(firmaId, DateTime.UtcNow))
            Interlocked.Increment(ref _stand);
    }

    public static bool IstBeobachtet(int firmaId) => firmaId > 0 && Beobachtet.ContainsKey(firmaId);

    /// <summary>
    /// Wendet für beobachtete Firmen <see cref="MahnSchutzStatus.MitRueckfall"/> an.
    /// </summary>
    public static MahnSchutzStatus Anwenden(MahnSchutzStatus status, int firmaId)
        => IstBeobachtet(firmaId) ? status.MitRueckfall() : status;

    public static void Vergiss(int firmaId)
    {
        if (Beobachtet.TryRemove(firmaId, out _))
            Interlocked.Increment(ref _stand);
    }

    private static readonly ConcurrentDictionary<int, DateTime> Beobachtet = new();
}
