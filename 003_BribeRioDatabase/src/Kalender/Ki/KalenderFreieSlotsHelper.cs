namespace BribeRio.Database.Kalender.Ki;

/// <summary>Freie Zeitfenster innerhalb der täglichen Arbeitszeit zwischen belegten Zeiten.</summary>
public static class KalenderFreieSlotsHelper
{
    /// <summary>
    /// Geht Tag für Tag von <paramref name="von"/> bis <paramref name="bis"/> (inklusive) durch und
    /// liefert jede Lücke der Arbeitszeit, die mindestens <paramref name="dauerMinuten"/> lang ist,
    /// in zeitlicher Reihenfolge. Eine Uhrzeit in von/bis begrenzt den ersten bzw. letzten Tag.
    /// </summary>
    public static IEnumerable<(DateTime Von, DateTime Bis)> FreieSlots(
        DateTime von, DateTime bis, TimeSpan arbeitszeitVon, TimeSpan arbeitszeitBis, int dauerMinuten,
        IEnumerable<(DateTime Start, DateTime Ende)> belegte)
    {
        var dauer = TimeSpan.FromMinutes(dauerMinuten);
        var belegt = belegte.Where(b => b.Ende > b.Start).OrderBy(b => b.Start).ToList();
        var grenzeBis = bis.TimeOfDay == TimeSpan.Zero ? bis.Date.AddDays(1) : bis;

        for (var tag = von.Date; tag <= bis.Date; tag = tag.AddDays(1))
        {
            var frei = tag + arbeitszeitVon;
            var tagEnde = tag + arbeitszeitBis;
            if (frei < von) frei = von;
            if (tagEnde > grenzeBis) tagEnde = grenzeBis;

            foreach (var (start, ende) in belegt)
            {
                if (ende <= frei || start >= tagEnde) continue;
                if (start - frei >= dauer) yield return (frei, start);
                if (ende > frei) frei = ende;
            }

            if (tagEnde - frei >= dauer) yield return (frei, tagEnde);
        }
    }
}
