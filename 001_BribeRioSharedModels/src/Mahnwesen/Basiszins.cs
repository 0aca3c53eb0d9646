namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Hinterlegter Basiszinssatz des § 247 BGB. Basiszinssätze liegen ab dem 1.1.2002 vor; die halbjährliche Anpassung zum
/// 1.7.2026 ist ebenfalls bereits hinterlegt. Spätere Halbjahreswechsel sind im Code nicht geraten - das jeweilige
/// Programm-Update trägt sie nach.
/// </summary>
public static class Basiszins
{
    /// <summary>
    /// Must stay sorted ascending by Ab, because Am stops at the first later entry. A missing
    /// half-year keeps the previous rate, for example 0.12 from 2009-07-01 until 2011-07-01.
    /// </summary>
    private static readonly (DateTime Ab, decimal Wert)[] Tabelle =
    [
        (new DateTime(2002, 1, 1), 2.57m),
        (new DateTime(2002, 7, 1), 2.47m),
        (new DateTime(2003, 1, 1), 1.97m),
        (new DateTime(2003, 7, 1), 1.22m),
        (new DateTime(2004, 1, 1), 1.14m),
        (new DateTime(2004, 7, 1), 1.13m),
        (new DateTime(2005, 1, 1), 1.21m),
        (new DateTime(2005, 7, 1), 1.17m),
        (new DateTime(2006, 1, 1), 1.37m),
        (new DateTime(2006, 7, 1), 1.95m),
        (new DateTime(2007, 1, 1), 2.70m),
        (new DateTime(2007, 7, 1), 3.19m),
        (new DateTime(2008, 1, 1), 3.32m),
        (new DateTime(2008, 7, 1), 3.19m),
        (new DateTime(2009, 1, 1), 1.62m),
        (new DateTime(2009, 7, 1), 0.12m),
        (new DateTime(2011, 7, 1), 0.37m),
        (new DateTime(2012, 1, 1), 0.12m),
        (new DateTime(2013, 1, 1), -0.13m),
        (new DateTime(2013, 7, 1), -0.38m),
        (new DateTime(2014, 1, 1), -0.63m),
        (new DateTime(2014, 7, 1), -0.73m),
        (new DateTime(2015, 1, 1), -0.83m),
        (new DateTime(2016, 7, 1), -0.88m),
        (new DateTime(2023, 1, 1), 1.62m),
        (new DateTime(2023, 7, 1), 3.12m),
        (new DateTime(2024, 1, 1), 3.62m),
        (new DateTime(2024, 7, 1), 3.37m),
        (new DateTime(2025, 1, 1), 2.27m),
        (new DateTime(2025, 7, 1), 1.27m),
        (new DateTime(2026, 7, 1), 1.52m),
    ];

    /// <summary>Letzter Tag, für den die Tabelle einen Basiszins hinterlegt.</summary>
    public static readonly DateTime BekanntBis = new(2026, 12, 31);

    /// <summary>Der Basiszins <b>am</b> angegebenen Tag (§ 247 Abs. 1 BGB): ein Wechsel gilt ab dem Tag des Wechsels.
    /// Für Tage vor dem 1.1.2002 wird der erste hinterlegte Satz geliefert.</summary>
    public static decimal Am(DateTime tag)
    {
        // The time of day is ignored.
        var t = tag.Date;
        // Days before 2002-01-01 get 2.57. Days after BekanntBis still get the last rate, 1.52,
        // which is why IstHinterlegt exists.
        var wert = Tabelle[0].Wert;
        foreach (var (ab, w) in Tabelle)
        {
            // For example, 2024-03-15 passes 2024-01-01 and stops at 2024-07-01, giving 3.62.
            if (ab > t) break;
            wert = w;
        }
        return wert;
    }

    /// <summary>Liegt für den Tag ein hinterlegter Wert vor (also nicht nach <see cref="BekanntBis"/>)?</summary>
    public static bool IstHinterlegt(DateTime tag) => tag.Date <= BekanntBis;

    /// <summary>Die Wechseltage strikt im Intervall (von; bis] - für die tagesgenaue Zinsberechnung mit den Sätzen,
    /// die an den jeweiligen Tagen galten.</summary>
    public static IEnumerable<DateTime> Wechsel(DateTime von, DateTime bis)
    {
        // von is excluded and bis included. From 2024-01-01 to 2024-07-01, only 2024-07-01 is
        // returned.
        foreach (var (ab, _) in Tabelle)
            if (ab > von.Date && ab <= bis.Date) yield return ab;
    }

    /// <summary>Erster Tag, für den kein Basiszins mehr hinterlegt ist.</summary>
    public static DateTime NichtHinterlegtAb => BekanntBis.AddDays(1);
}
