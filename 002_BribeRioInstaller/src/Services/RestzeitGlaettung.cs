/*
 * Smooths raw remaining-time estimates exponentially and returns nothing for the first 20 seconds
 * after the first report; Zuruecksetzen restarts that window.
 */
using System;

namespace BribeRio.Installer.Services;

public sealed class RestzeitGlaettung
{
    public static readonly TimeSpan Messdauer = TimeSpan.FromSeconds(20);
    public const double Glaettung = 0.25;

    private DateTime? _beginn;
    private double? _sekunden;

    public DateTime? Beginn => _beginn;

    public TimeSpan? Melde(DateTime jetzt, TimeSpan? roh)
    {
        _beginn ??= jetzt;

        if (roh is { } r && r >= TimeSpan.Zero)
        {
            // Example: smoothed value 100 s and raw 60 s give 100 + 0.25 × (60 − 100) = 90 s; null
            // or negative raw values leave it unchanged.
            _sekunden = _sekunden is double bisher ? bisher + Glaettung * (r.TotalSeconds - bisher) : r.TotalSeconds;
        }

        if (_sekunden is null || jetzt - _beginn!.Value < Messdauer)
        {
            return null;
        }

        return TimeSpan.FromSeconds(Math.Max(0, _sekunden.Value));
    }

    public void Zuruecksetzen()
    {
        _beginn = null;
        _sekunden = null;
    }
}
