namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die Rechte des EÜR-Blatts. Das Festschreiben des Ergebnisses ist an ein eigenes
/// Recht gebunden.
/// </summary>
public static class EuerPermissions
{
    public const string Modul = "Euer";
    /// <summary>
    /// Permission names carry the module as a prefix, so Festschreiben reads "Euer.Festschreiben".
    /// </summary>
    public const string Festschreiben = Modul + ".Festschreiben";

    public static IReadOnlyList<string> Alle { get; } = new[] { Festschreiben };
}

/// <summary>
/// Das Ladefenster eines Berichtszeitraums. Bei Kalenderjahr-Berichten wird der
/// Zeitraum nach vorn und hinten um die kurze Zeit erweitert, die die Zehn-Tage-Regel
/// an den Nachbartagen des Jahres kennt; jeder andere Zeitraum bleibt unverändert.
/// </summary>
public static class EuerBerichtsLadefenster
{
    public static (DateTime Von, DateTime Bis) FuerBericht(DateTime von, DateTime bis, AfaRegelwerk regelwerk)
    {
        von = von.Date;
        bis = bis.Date;

        // Nur Kalenderjahr-Berichte werden erweitert.
        if (von.Month != 1 || von.Day != 1 || bis.Year != von.Year || bis.Month != 12 || bis.Day != 31)
            return (von, bis);

        // Maßgeblich ist die Regel am Tag vor Jahresanfang und am Tag nach Jahresende.
        var anfang = von > DateTime.MinValue.Date ? von.AddDays(-1) : von;
        var ende = bis < DateTime.MaxValue.Date ? bis.AddDays(1) : bis;
        // A missing rule for either neighbour day throws rather than loading a narrower window.
        var vor = ZehnTageRegel.KurzeZeitTage(regelwerk, anfang)
                  ?? throw new InvalidOperationException("Die Regel fuer das Nachbarjahres-Ladefenster fehlt.");
        var nach = ZehnTageRegel.KurzeZeitTage(regelwerk, ende)
                   ?? throw new InvalidOperationException("Die Regel fuer das Nachbarjahres-Ladefenster fehlt.");
        // Each widening is capped at the days left to the range end. Example: a 2024 report with
        // three days on each side loads 29 December 2023 to 3 January 2025.
        return (von.AddDays(-Math.Min(vor, (von - DateTime.MinValue.Date).Days)),
                bis.AddDays(Math.Min(nach, (DateTime.MaxValue.Date - bis).Days)));
    }
}
