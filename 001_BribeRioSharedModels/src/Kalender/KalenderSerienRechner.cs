using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Kalender;

/// <summary>
/// Rechnet aus, an welchen Terminen eine Serie stattfindet. Bewusst ohne
/// Datenbankzugriff.
/// </summary>
public static class KalenderSerienRechner
{
    /// <summary>Grenze je Aufruf – schützt vor Endlosschleifen bei falsch eingestellten Serien.</summary>
    public const int HoechstensJeAufruf = 1000;

    /// <summary>
    /// Step limit in Folge. For weekly series one step is a whole week, not one day.
    /// </summary>
    private const int HoechstensSchritte = 200_000;

    /// <summary>
    /// Die Beginne der Serie, die innerhalb <c>[von; bis)</c> liegen.
    /// Termine, die vor <c>von</c> begonnen haben und noch hineinreichen,
    /// werden ebenfalls geliefert. <c>ersterBeginn</c> ist derselbe Wert
    /// wie in <c>KalenderTermin.StartZeit</c> – Tageszeit inklusive.
    /// </summary>
    public static IReadOnlyList<DateTime> Termine(KalenderSerie serie, DateTime ersterBeginn, TimeSpan dauer,
        DateTime von, DateTime bis)
    {
        var ergebnis = new List<DateTime>();
        // An empty or inverted range, or no series, gives an empty list.
        if (serie is null || bis <= von) return ergebnis;
        if (dauer < TimeSpan.Zero) dauer = TimeSpan.Zero;

        var anzahl = 0;
        foreach (var beginn in Folge(serie, ersterBeginn))
        {
            // Abbruch nach Anzahl bzw. Enddatum (Früherkennung am rohen Beginn)
            if (serie.EndeTyp == KalenderSerienEnde.NachAnzahl && anzahl >= Math.Max(1, serie.MaxAnzahl)) break;
            // EndeAm is inclusive. A start on that day is kept at any time of day.
            if (serie.EndeTyp == KalenderSerienEnde.AmDatum && serie.EndeAm != null
                && beginn.Date > serie.EndeAm.Value.Date) break;

            // Folge is ascending, so nothing later can fall into the range.
            if (beginn >= bis) break;
            // Counts starts before von too, so MaxAnzahl counts from the first start. With 5 and 3
            // before von, at most 2 are returned.
            anzahl++;

            // Vorkommen liegt im Bereich, wenn es ihn berührt
            var liegtImBereich = dauer > TimeSpan.Zero ? beginn + dauer > von : beginn >= von;
            if (liegtImBereich)
            {
                ergebnis.Add(beginn);
                // Cap of 1000 results per call.
                if (ergebnis.Count >= HoechstensJeAufruf) break;
            }
        }
        return ergebnis;
    }

    /// <summary>Montag = 0 … Sonntag = 6.</summary>
    public static int WochentagIndex(DateTime tag)
        => ((int)tag.DayOfWeek + 6) % 7;

    /// <summary>Alle Beginne der unbegrenzten Folge – die Grenzen prüft der Aufrufer.</summary>
    private static IEnumerable<DateTime> Folge(KalenderSerie serie, DateTime erster)
    {
        var intervall = Math.Max(1, serie.Intervall);
        var uhrzeit = erster.TimeOfDay;
        var ersterTag = erster.Date;
        var schritte = 0;

        switch (serie.Typ)
        {
            case KalenderSerienTyp.Taeglich:
                // Stops before year 9999 so AddDays cannot pass DateTime.MaxValue.
                for (var tag = ersterTag; schritte++ < HoechstensSchritte && tag.Year < 9999; tag = tag.AddDays(intervall))
                    yield return tag + uhrzeit;
                break;

            case KalenderSerienTyp.Woechentlich:
            {
                var maske = serie.WochentageMaske & 0x7F;
                // An empty mask falls back to the start day's weekday.
                if (maske == 0) maske = 1 << WochentagIndex(ersterTag);

                // Beginnt am Montag der ersten Woche; Tage vor dem ersten Beginn
                // werden übersprungen.
                var wocheMontag = ersterTag.AddDays(-WochentagIndex(ersterTag));
                for (var woche = wocheMontag; schritte++ < HoechstensSchritte && woche.Year < 9998; woche = woche.AddDays(7 * intervall))
                    for (var i = 0; i < 7; i++)
                    {
                        if ((maske & (1 << i)) == 0) continue;
                        var tag = woche.AddDays(i);
                        // In the first week, with Mo–Fr and a Wednesday start, only Wed, Thu and
                        // Fri are returned.
                        if (tag < ersterTag) continue;
                        yield return tag + uhrzeit;
                    }
                break;
            }

            case KalenderSerienTyp.Monatlich:
            {
                var musterTag = serie.Monatstag is >= 1 and <= 31 ? serie.Monatstag : ersterTag.Day;
                // Counting from the 1st keeps the day from drifting. Jan 31 + 1 month gives Feb
                // 28, and from there Mar 28, not Mar 31.
                for (var monat = new DateTime(ersterTag.Year, ersterTag.Month, 1);
                     schritte++ < HoechstensSchritte && monat.Year < 9999;
                     monat = monat.AddMonths(intervall))
                {
                    var tag = TagImMonat(monat.Year, monat.Month, musterTag);
                    // If the pattern day lies before the start day, the first month is skipped.
                    if (tag < ersterTag) continue;
                    yield return tag + uhrzeit;
                }
                break;
            }

            case KalenderSerienTyp.Jaehrlich:
            {
                var musterMonat = serie.Monat is >= 1 and <= 12 ? serie.Monat : ersterTag.Month;
                var musterTag   = serie.Monatstag is >= 1 and <= 31 ? serie.Monatstag : ersterTag.Day;
                for (var jahr = ersterTag.Year;
                     schritte++ < HoechstensSchritte && jahr < 9999;
                     jahr += intervall)
                {
                    // Feb 29 becomes Feb 28 in non-leap years.
                    var tag = TagImMonat(jahr, musterMonat, musterTag);
                    if (tag < ersterTag) continue;
                    yield return tag + uhrzeit;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Der 31. fällt im April auf den 30., statt stillschweigend im Mai zu landen.
    /// </summary>
    public static DateTime TagImMonat(int jahr, int monat, int tag)
        => new(jahr, monat, Math.Min(Math.Max(1, tag), DateTime.DaysInMonth(jahr, monat)));
}
