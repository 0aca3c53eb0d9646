using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// <para>
/// Merkt sich, welche Nummern ein Bereich selbst gesendet hat, damit deren Ereignisse nicht als
/// fremde Änderungen auf dem eigenen Bildschirm erscheinen.
/// </para>
/// </summary>
public sealed class EigeneAenderungen
{
    /// <summary>
    /// Wie lange nach dem Senden Ereignisse derselben Nummer als eigene gelten.
    /// </summary>
    public static readonly TimeSpan Fenster = TimeSpan.FromSeconds(30);

    private readonly Dictionary<(string Bereich, string Id), DateTime> _zuletzt = new();

    /// <summary>Merkt sich, dass <paramref name="id"/> im Bereich <paramref name="bereich"/> gerade selbst gesendet wurde.</summary>
    public void Merke(string bereich, string id, DateTime zeit)
    {
        if (string.IsNullOrWhiteSpace(bereich) || string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        // The key is trimmed, so " 12" and "12" match. Sending again restarts the window.
        _zuletzt[(bereich, id.Trim())] = zeit;
        // Pruning runs only above 200 entries. It removes those more than Fenster older than this
        // send, so recent ones stay even beyond 200.
        if (_zuletzt.Count > 200)
        {
            foreach (var ablaufen in _zuletzt
                .Where(p => zeit - p.Value > Fenster)
                .Select(p => p.Key)
                .ToList())
            {
                _zuletzt.Remove(ablaufen);
            }
        }
    }

    /// <summary>
    /// Entscheidet, ob <paramref name="id"/> im Bereich <paramref name="bereich"/> als EIGENES
    /// Ereignis zu werten ist.
    /// </summary>
    public bool IstEigene(string bereich, string id, DateTime zeit)
    {
        // Duration makes the window two-sided: an event up to 30 s before or after the send counts
        // as own.
        return !string.IsNullOrWhiteSpace(bereich)
            && !string.IsNullOrWhiteSpace(id)
            && _zuletzt.TryGetValue((bereich, id.Trim()), out var gesendet)
            && (zeit - gesendet).Duration() <= Fenster;
    }
}
