using System;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen;

/// <summary>
/// Anzeigeregeln der Rückgaben und Reklamationen.
///
/// Bewusst ohne jede Laufzeit- oder Anzeigebibliothek: Der Programm-Anzeiger und die
/// Sitzungstür prüfen dieselben Regeln, und weder die Anmeldekarte noch das Wagenzubehör
/// dürfen Avalonia ziehen. Was hier steht, ist darum sprachfrei; wie ein Ton aussieht, entscheidet
/// jede Oberfläche selbst.
/// </summary>
public static class FallAnzeige
{
    /// <summary>
    /// Bis zu dieser Anzahl Tage bis zur Frist gilt sie als knapp. In Ortszeit gerechnet.
    /// </summary>
    public const int WarnTage = 3;

    /// <summary>
    /// Wie viele volle Ortstage bis zum Zeitpunkt liegen – null, wenn es keinen gibt.
    /// Der Ort ist die lokale Zeitzone des Rechners.
    /// </summary>
    public static int? TageBis(DateTime? zielUtc, DateTime jetztUtc)
    {
        if (zielUtc is null)
        {
            return null;
        }
        // Both sides are cut to local midnight, so the time of day drops out: 23:00 today to 01:00
        // tomorrow counts as 1 day.
        var ziel = AlsOrtstag(zielUtc.Value);
        var jetzt = AlsOrtstag(jetztUtc);
        // Rounding absorbs days of 23 or 25 hours at clock changes: a difference of 0.958 days
        // counts as 1.
        return (int)Math.Round((ziel - jetzt).TotalDays, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Zur Farbregel der Frist- und Wiedervorlagefarben.
    /// Überfällig schlägt jeden anderen Stand; darum wird zuerst so geprüft.
    /// </summary>
    public static FallFristTon FristTon(int? tage, int warnTage = WarnTage)
    {
        if (tage is null)
        {
            return FallFristTon.Ohne;
        }
        // Checked before the warning window, so an overdue deadline never shows as Knapp.
        if (tage < 0)
        {
            return FallFristTon.Ueberfaellig;
        }
        // With the default, 0 (due today) through 3 is Knapp and 4 or more is Ruhig.
        return tage <= warnTage ? FallFristTon.Knapp : FallFristTon.Ruhig;
    }

    /// <summary>
    /// Zur Statusgruppe; entscheidet mit, ob die Fristen noch zählen.
    /// </summary>
    public static FallStatusTon StatusTon(ReklamationStatus status)
    {
        switch (status)
        {
            case ReklamationStatus.Entwurf:
                return FallStatusTon.Entwurf;

            case ReklamationStatus.InformationenFehlen:
            case ReklamationStatus.RuecksendungErwartet:
            case ReklamationStatus.WartenAufKunde:
            case ReklamationStatus.WartenAufLieferant:
            case ReklamationStatus.WartenAufCarrier:
                return FallStatusTon.Wartend;

            case ReklamationStatus.KundenseitigErledigt:
            case ReklamationStatus.Abgeschlossen:
                return FallStatusTon.Erledigt;

            case ReklamationStatus.Storniert:
                return FallStatusTon.Storniert;

            // Any status not listed above, including values added later, counts as running.
            default:
                return FallStatusTon.Laufend;
        }
    }

    private static DateTime AlsOrtstag(DateTime wert)
    {
        // Local values are converted to UTC. Utc and Unspecified values are both taken as UTC, so
        // an Unspecified local time would be shifted.
        var utc = wert.Kind == DateTimeKind.Local
            ? wert.ToUniversalTime()
            : DateTime.SpecifyKind(wert, DateTimeKind.Utc);
        return utc.ToLocalTime().Date;
    }
}
