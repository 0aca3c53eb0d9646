namespace BribeRio.Installer.Services;

/// <summary>
/// Geglättete Restzeit für einen laufenden Abschnitt.
///
/// <para>Während der ersten <see cref="Messdauer"/> ab der ersten Meldung wird keine Restzeit angezeigt,
/// damit die Anzeige beim Start nicht springt.</para>
///
/// <para>Danach bleibt eine <b>Überblendung</b> mit konstantem Gewicht (<c>Glaettung</c>) zwischen der
/// bisherigen Restzeit (in Sekunden) und der neu gemessenen Rohschätzung. Kommt keine neue Rohschätzung,
/// bleibt die letzte Restzeit stehen.</para>
/// </summary>
public sealed class RestzeitGlaettung
{
    /// <summary>
    /// Until 20 s after the first report, no remaining time is shown.
    /// </summary>
    public static readonly TimeSpan Messdauer = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Each new raw estimate counts for a quarter. Example: previous 100 s, new 60 s, result 90 s.
    /// </summary>
    public const double Glaettung = 0.25;

    private DateTime? _beginn;
    private double? _sekunden;

    public DateTime? Beginn => _beginn;

    /// <summary>Eine Beobachtung des Abschnitts einspeisen und die Restzeit liefern, die angezeigt wird; <c>null</c>, solange noch keine angezeigt wird.</summary>
    public TimeSpan? Melde(DateTime jetzt, TimeSpan? roh)
    {
        // The first report sets the start, whether or not it carries a raw estimate.
        _beginn ??= jetzt;

        // Missing or negative raw estimates are ignored; the last smoothed value stays in place.
        if (roh is { } sek && sek >= TimeSpan.Zero)
        {
            var wert = sek.TotalSeconds;
            // The first valid estimate is taken over unsmoothed as the starting value.
            _sekunden = _sekunden is { } bisher
                ? bisher + Glaettung * (wert - bisher)
                : wert;
        }

        // Without a single valid estimate the result stays null even after the measuring period.
        return _sekunden is { } glatt && jetzt - _beginn.Value >= Messdauer
            ? TimeSpan.FromSeconds(Math.Max(0, _sekunden.Value))
            : null;
    }

    /// <summary>
    /// Before a new section, so that the measuring period and smoothing start again.
    /// </summary>
    public void Zuruecksetzen()
    {
        _beginn = null;
        _sekunden = null;
    }
}
