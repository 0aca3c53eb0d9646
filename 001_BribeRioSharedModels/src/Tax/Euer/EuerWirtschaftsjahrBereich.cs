/*
 * Pure helpers for choosing a fiscal year. They clamp a year into a range that DateTime can
 * represent, derive the year-end date and the first and last day of a fiscal year from its
 * starting month, and build German texts explaining where the fiscal-year setting came from.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Reine Regeln der Wirtschaftsjahr-Auswahl; sie lesen nichts und schreiben
/// nichts.
/// </summary>
public static class EuerWirtschaftsjahrBereich
{
    public const int FruehestesJahr = 1;

    /// <summary>
    /// 9998 rather than 9999: Grenzen adds a year to the start date, and for the year 9999 that
    /// would go past DateTime's last year and throw.
    /// </summary>
    public const int SpaetestesJahr = 9998;

    /// <summary>
    /// Das Jahr, in den Bereich von FruehestesJahr bis SpaetestesJahr gezähmt.
    /// </summary>
    public static int GezaehmtesJahr(int wirtschaftsjahr)
    {
        return Math.Clamp(wirtschaftsjahr, FruehestesJahr, SpaetestesJahr);
    }

    public static DateTime Aufloesungsstichtag(int wirtschaftsjahr)
    {
        return new DateTime(GezaehmtesJahr(wirtschaftsjahr), 12, 31);
    }

    public static (DateTime Untergrenze, DateTime Obergrenze) Grenzen(
        int wirtschaftsjahr,
        WirtschaftsjahrAufloesung aufloesung)
    {
        // BeginnMonat must be between 1 and 12, or the DateTime constructor throws. Example: year
        // 2024 with month 7 gives 1 July 2024 to 30 June 2025, while month 1 gives the calendar
        // year.
        var beginn = new DateTime(GezaehmtesJahr(wirtschaftsjahr), aufloesung.BeginnMonat, 1);
        return (beginn, beginn.AddYears(1).AddDays(-1));
    }

    public static string Hinweis(WirtschaftsjahrAufloesung aufloesung)
    {
        string monat = EuerWirtschaftsjahrVorbehalt.MonatsNameOeffentlich(aufloesung.BeginnMonat);
        return $"Geschnitten wird mit einem Wirtschaftsjahr ab 1. {monat} — {Herkunftssatz(aufloesung)}. " +
               "Diese Auswahl LIEST das hinterlegte Wirtschaftsjahr und erklärt keines: ein abweichendes " +
               "Wirtschaftsjahr nach § 4a EStG lässt sich in diesem Programm nicht erfassen, und " +
               "dbo.firma_wirtschaftsjahr trägt für jede Firma den Januar aus einem Backfill. Prüfen Sie " +
               "die Herkunftsangabe, bevor Sie diesen Zeitraum festschreiben.";
    }

    public static string Herkunftssatz(WirtschaftsjahrAufloesung aufloesung)
    {
        // Any Befund value not matched here falls to the last arm, which reports that nothing is
        // stored. A stored Quelle is trimmed before it is quoted.
        return aufloesung.Befund switch
        {
            WirtschaftsjahrBefund.Aufgeloest =>
                $"aufgelöst aus der hinterlegten Zeile {aufloesung.ZeileId} in " +
                "dbo.firma_wirtschaftsjahr" + (string.IsNullOrWhiteSpace(aufloesung.Quelle)
                    ? " (diese Zeile trägt keine Herkunftsangabe)"
                    : " (Herkunft dieser Zeile: " + aufloesung.Quelle.Trim() + ")"),
            WirtschaftsjahrBefund.ZeileUnbrauchbar =>
                "für diesen Stichtag ist eine Zeile in dbo.firma_wirtschaftsjahr hinterlegt, " +
                "ihr Beginnmonat liegt aber außerhalb von 1 bis 12 und wurde verworfen statt " +
                "geraten",
            WirtschaftsjahrBefund.NichtLesbar =>
                "die Angabe in dbo.firma_wirtschaftsjahr konnte nicht gelesen werden; ob dort " +
                "ein abweichendes Wirtschaftsjahr steht, ist damit OFFEN und nicht verneint",
            _ => "für diesen Stichtag ist in dbo.firma_wirtschaftsjahr nichts hinterlegt",
        };
    }

    public static string JahrAlsText(int wirtschaftsjahr)
    {
        // The invariant culture keeps the year's digits free of locale-specific formatting; the
        // year is clamped first.
        return GezaehmtesJahr(wirtschaftsjahr).ToString(CultureInfo.InvariantCulture);
    }
}
