using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.Database.Kalender.Ki;

/// <summary>
/// Löst relative oder unscharfe Datumsangaben ('heute', 'morgen', 'übermorgen', 'in 3 Tagen',
/// 'in 2 Wochen', 'nächste Woche', '(nächsten) Freitag', '12.03.') gegen einen Bezugszeitpunkt auf.
/// </summary>
public static class KalenderRelativDatum
{
    private static readonly Regex InSpanne = new(@"^in\s+(\d{1,3})\s+(tag|tagen|woche|wochen)$", RegexOptions.Compiled);

    private static readonly string[] Wochentage =
        { "sonntag", "montag", "dienstag", "mittwoch", "donnerstag", "freitag", "samstag" };

    /// <summary>
    /// Das gemeinte Datum (ohne Uhrzeit) oder null, wenn der Text nicht lesbar ist. Ein Wochentag
    /// meint den nächsten solchen Tag nach heute; 'nächste Woche' den Montag der Folgewoche.
    /// </summary>
    public static DateTime? Aufloesen(string? text, DateTime jetzt)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var heute = jetzt.Date;
        var t = Regex.Replace(text.Trim().ToLowerInvariant(), @"\s+", " ")
            .Replace("ä", "ae").Replace("ü", "ue").Replace("ö", "oe");
        if (t.StartsWith("am ", StringComparison.Ordinal))
        {
            t = t[3..];
        }

        switch (t)
        {
            case "heute": return heute;
            case "morgen": return heute.AddDays(1);
            case "uebermorgen": return heute.AddDays(2);
            case "naechste woche":
            case "kommende woche":
                return heute.AddDays(7 - ((int)heute.DayOfWeek + 6) % 7);
        }

        var spanne = InSpanne.Match(t);
        if (spanne.Success)
        {
            int anzahl = int.Parse(spanne.Groups[1].Value, CultureInfo.InvariantCulture);
            return spanne.Groups[2].Value.StartsWith("tag", StringComparison.Ordinal)
                ? heute.AddDays(anzahl)
                : heute.AddDays(7 * anzahl);
        }

        foreach (var vorsatz in new[] { "naechsten ", "naechster ", "kommenden ", "diesen " })
        {
            if (t.StartsWith(vorsatz, StringComparison.Ordinal))
            {
                t = t[vorsatz.Length..];
                break;
            }
        }

        int tagNr = Array.IndexOf(Wochentage, t);
        if (tagNr >= 0)
        {
            int abstand = (tagNr - (int)heute.DayOfWeek + 7) % 7;
            return heute.AddDays(abstand == 0 ? 7 : abstand);
        }

        // Ein Datum ohne Jahr ('12.03.') meint das nächste Vorkommen ab heute.
        if (DateTime.TryParseExact(t.TrimEnd('.'), new[] { "d.M", "dd.MM" }, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var ohneJahr)
            && ohneJahr.Day <= DateTime.DaysInMonth(heute.Year, ohneJahr.Month))
        {
            var datum = new DateTime(heute.Year, ohneJahr.Month, ohneJahr.Day);
            return datum < heute ? datum.AddYears(1) : datum;
        }

        return DateTime.TryParseExact(t, new[] { "d.M.yyyy", "dd.MM.yyyy" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var mitJahr)
            ? mitJahr.Date
            : null;
    }
}
