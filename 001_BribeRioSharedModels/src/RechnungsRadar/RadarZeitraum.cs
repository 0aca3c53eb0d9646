namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Die Zeitraum-Vorlagen des Radar-Dialogs und ihre Berechnung — die Brücke zwischen den
/// festen Vorlagen-Buttons und dem freien von/bis-Zeitraum.
///
/// <para>
/// <see cref="Berechne"/> liefert die Daten einer Vorlage; <see cref="Erkenne"/> geht den Weg
/// zurück: passen die Daten einer Vorlage, gilt der Zeitraum wieder als Vorlage statt als
/// absoluter Zeitraum. Ein von Hand geändertes Datum (2 Tage später) passt auf keine Vorlage und
/// bleibt deshalb ein fester Zeitraum.
/// </para>
/// </summary>
public static class RadarZeitraum
{
    /// <summary>Die Vorlage als festen, heute berechneten Zeitraum. Für „Seit letzter Suche"
    /// fehlt ohne Startdatum (oder wenn es in der Zukunft liegt) der Zeitraum.</summary>
    public static (DateTime Von, DateTime Bis)? Berechne(
        RadarZeitraumVorlage vorlage, DateTime heute, DateTime? letzteSuche = null)
    {
        // Time of day is dropped so every computed range holds pure dates; Erkenne compares
        // against von.Date and bis.Date and would never match otherwise.
        heute = heute.Date;
        var monatsStart = new DateTime(heute.Year, heute.Month, 1);
        // Rounds down to the first month of the quarter, e.g. August: (8 - 1) / 3 * 3 + 1 = 7, so
        // the quarter starts on 1 July.
        var quartalsStart = new DateTime(
            heute.Year, ((heute.Month - 1) / 3) * 3 + 1, 1);
        var jahresStart = new DateTime(heute.Year, 1, 1);

        switch (vorlage)
        {
            case RadarZeitraumVorlage.Letzte3Monate:
                // AddMonths clamps to the month's last day, e.g. from 31 May it gives 28 February,
                // or 29 in leap years.
                return (heute.AddMonths(-3), heute);
            case RadarZeitraumVorlage.LetzterMonat:
                { var start = monatsStart.AddMonths(-1); return (start, monatsStart.AddDays(-1)); }
            case RadarZeitraumVorlage.DieserMonat:
                return (monatsStart, heute);
            case RadarZeitraumVorlage.LetztesQuartal:
                { var start = quartalsStart.AddMonths(-3); return (start, quartalsStart.AddDays(-1)); }
            case RadarZeitraumVorlage.DiesesQuartal:
                return (quartalsStart, heute);
            case RadarZeitraumVorlage.DiesesJahr:
                return (jahresStart, heute);
            case RadarZeitraumVorlage.LetztesJahr:
                { var start = jahresStart.AddYears(-1); return (start, jahresStart.AddDays(-1)); }
            case RadarZeitraumVorlage.SeitLetzterSuche:
                // A last search dated after today yields no range, so Erkenne cannot then
                // recognise this template.
                return letzteSuche is { } letzte && letzte.Date <= heute
                    ? (letzte.Date, heute)
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Die Vorlage, auf die ein Zeitraum passt — null bei einem freien Zeitraum. Vorlagen, die
    /// heute enden („Dieser Monat", „Seit letzter Suche"), passen nur, solange ihr Ende heute ist.
    /// </summary>
    public static RadarZeitraumVorlage? Erkenne(
        DateTime von, DateTime bis, DateTime heute, DateTime? letzteSuche = null)
    {
        // The first template in enum declaration order wins when several give the same dates, e.g.
        // on 1 January "this month", "this quarter" and "this year" are all 1 January to 1
        // January.
        foreach (var vorlage in Enum.GetValues<RadarZeitraumVorlage>())
        {
            if (Berechne(vorlage, heute, letzteSuche) is { } z
                && z.Von == von.Date && z.Bis == bis.Date)
            {
                return vorlage;
            }
        }
        return null;
    }
}
