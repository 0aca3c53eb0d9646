using System.Globalization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Kalender;

/// <summary>
/// Ein Vorkommen einer Serie: der angezeigte Termin, die Id des Serienstarts,
/// der ursprüngliche Beginn und ob es aus einer Ausnahmezeile stammt.
/// </summary>
public sealed record KalenderVorkommen(
    KalenderTermin Termin,
    int SerienStartId,
    DateTime OriginalBeginn,
    bool IstAusnahme);

public static class KalenderSerienAuffaltung
{
    /// <summary>
    /// Löst die Serienzeilen in einzelne Vorkommen innerhalb <c>[von; bis)</c> auf.
    /// Vorkommen, die durch eine Ausnahmezeile ersetzt sind, kommen aus dieser;
    /// das Ergebnis ist nach Beginn sortiert.
    /// </summary>
    public static List<KalenderVorkommen> Auffalten(IEnumerable<KalenderTermin> serienTermine,
        IReadOnlyDictionary<int, KalenderSerie> serien, DateTime von, DateTime bis)
    {
        var ergebnis = new List<KalenderVorkommen>();
        var serienzeilen = serienTermine
            .Where(t => t.SerieId.HasValue)
            .ToList();

        // One start row per series, the lowest Id. Rows whose series is missing from serien are
        // dropped, and so are that series' exceptions.
        var starttermine = serienzeilen
            .Where(t => t.IstSerienStart && !t.Geloescht && serien.ContainsKey(t.SerieId!.Value))
            .GroupBy(t => t.SerieId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(t => t.Id).First());

        // Deleted exceptions are kept here on purpose. They still suppress their original
        // occurrence, so deleting one removes that date.
        var ausnahmen = serienzeilen
            .Where(t => t.SerieAusnahme)
            .ToLookup(t => t.SerieId!.Value);

        foreach (var (serieId, start) in starttermine)
        {
            var serie = serien[serieId];
            var dauer = start.EndeZeit - start.StartZeit;
            // A negative duration is treated as zero, matching the calculator.
            if (dauer < TimeSpan.Zero) dauer = TimeSpan.Zero;

            // Compared to the minute, so a stored original start with seconds still matches the
            // calculated start.
            var ersetzt = new HashSet<DateTime>(ausnahmen[serieId]
                .Where(a => a.SerieOriginalStart.HasValue)
                .Select(a => Minute(a.SerieOriginalStart!.Value)));

            foreach (var beginn in KalenderSerienRechner.Termine(serie, start.StartZeit, dauer, von, bis))
            {
                if (ersetzt.Contains(Minute(beginn))) continue; // wird stattdessen per Ausnahmezeile geliefert

                var v = start.Kopie();
                v.StartZeit = beginn;
                v.EndeZeit = beginn + dauer;
                ergebnis.Add(new KalenderVorkommen(v, start.Id, beginn, IstAusnahme: false));
            }

            foreach (var a in ausnahmen[serieId])
            {
                // Skipped if it starts at or after bis, or ends at or before von while starting
                // before it. A zero-length exception exactly at von is kept.
                if (a.Geloescht || a.StartZeit >= bis || (a.EndeZeit <= von && a.StartZeit < von)) continue;

                // Ausnahmezeilen erscheinen, sobald sie den Bereich berühren; Schlüssel ist
                // der ursprüngliche Serienbeginn, ersatzweise die eigene StartZeit.
                ergebnis.Add(new KalenderVorkommen(a, start.Id, a.SerieOriginalStart ?? a.StartZeit, IstAusnahme: true));
            }
        }

        // Sorted by the shown start, so moved exceptions land where they now occur and not at
        // their original time.
        return ergebnis.OrderBy(v => v.Termin.StartZeit).ToList();
    }

    /// <summary>
    /// Auf die Minute gekürzt (Sekunden und Bruchteile entfallen), damit
    /// ursprüngliche Beginne verglichen werden können.
    /// </summary>
    public static DateTime Minute(DateTime zeit) => new(zeit.Year, zeit.Month, zeit.Day, zeit.Hour, zeit.Minute, 0);

    /// <summary>
    /// Stabiler Bezeichner für ein Serienvorkommen aus der Id des Serienstarts
    /// und dem ursprünglichen Beginn des Vorkommens.
    /// </summary>
    public static string EventKey(int serienStartId, DateTime originalBeginn)
        => "termin:" + serienStartId.ToString(CultureInfo.InvariantCulture) + "@" + originalBeginn.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
}
