using System;
using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die Vorbehaltszeilen zum Wirtschaftsjahr und zum Berichtszeitraum eines
/// EÜR-Blattes (§ 4a EStG, § 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG). Die
/// Texte liegen hier einmal, damit alle Stellen, die sie schreiben, denselben
/// Wortlaut verwenden.
/// </summary>
public static class EuerWirtschaftsjahrVorbehalt
{
    /// <summary>
    /// Die Zeile zum Wirtschaftsjahr des Berichts. Die Herkunft wird
    /// ausgewiesen: bei einer aufgelösten Zeile deren Kennung und Quelle,
    /// sonst der Grund, warum mit dem Kalenderjahr gerechnet wurde.
    /// </summary>
    public static string Zeile(WirtschaftsjahrAufloesung aufloesung)
    {
        // BeginnMonat is already clamped to 1 to 12, so the December fallback in MonatsName is not
        // hit by this call.
        string monat = MonatsName(aufloesung.BeginnMonat);
        // The discard arm also covers KeineHinterlegteZeile and any value added to the enum later;
        // a new finding needs its own arm, or it will be reported as "nothing stored".
        return aufloesung.Befund switch
        {
            WirtschaftsjahrBefund.Aufgeloest =>
                $"Wirtschaftsjahr dieses Berichts: Beginn im {monat} (§ 4a EStG), " +
                $"aufgelöst aus der hinterlegten Zeile {aufloesung.ZeileId} " +
                $"in dbo.firma_wirtschaftsjahr" +
                (string.IsNullOrWhiteSpace(aufloesung.Quelle)
                    ? " (diese Zeile trägt keine Herkunftsangabe)."
                    : " (Herkunft dieser Zeile: " + aufloesung.Quelle.Trim() + ")."),
            WirtschaftsjahrBefund.ZeileUnbrauchbar =>
                "Wirtschaftsjahr dieses Berichts: für diesen Zeitraum ist eine Zeile in " +
                "dbo.firma_wirtschaftsjahr hinterlegt, ihr Beginnmonat liegt aber " +
                "außerhalb von 1 bis 12. Gerechnet wurde mit dem Kalenderjahr; der " +
                "Wert wurde nicht geraten, sondern verworfen.",
            WirtschaftsjahrBefund.NichtLesbar =>
                "Wirtschaftsjahr dieses Berichts: Kalenderjahr (Januar bis Dezember). Die Angabe " +
                "in dbo.firma_wirtschaftsjahr konnte für diesen Bericht nicht gelesen werden — ob " +
                "dort ein abweichendes Wirtschaftsjahr nach § 4a EStG steht, ist damit OFFEN und " +
                "nicht verneint. Die Perioden dieses Blattes sind nach dem Kalenderjahr geschnitten.",
            _ =>
                "Wirtschaftsjahr dieses Berichts: Kalenderjahr (Januar bis Dezember). Für diesen " +
                "Zeitraum ist in dbo.firma_wirtschaftsjahr nichts hinterlegt — ein abweichendes " +
                "Wirtschaftsjahr nach § 4a EStG ist damit nicht nachgewiesen, sondern nur nicht bekannt.",
        };
    }

    /// <summary>
    /// Monatsname für den Ausweis (1 bis 11 nach Namen, alles andere Dezember).
    /// </summary>
    public static string MonatsNameOeffentlich(int monat) => MonatsName(monat);

    /// <summary>
    /// Ob der Berichtszeitraum ein volles Wirtschaftsjahr ist (§ 4a EStG). Die
    /// Zeile nennt den Berichtszeitraum, den Startmonat, mit dem gerechnet
    /// wurde, und — wenn der Startmonat nicht aus einer hinterlegten Zeile
    /// stammt — den Vorbehalt dazu. Auf einem vollen Wirtschaftsjahr greift die
    /// Regel nach § 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG; auf einem anderen
    /// Zeitraum folgt die Auswahl allein dem Zahlungstag.
    /// </summary>
    public static string ZeileVollesWirtschaftsjahr(
        DateTime von,
        DateTime bis,
        WirtschaftsjahrAufloesung aufloesung)
    {
        // The same invariant format is used here and in ZeileJahresbezugNichtGeprueft so both
        // lines show identical dates.
        string bereich =
            von.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " bis " +
            bis.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        int startmonat = aufloesung.BeginnMonat;
        string monat = MonatsName(startmonat);
        // Every branch except Aufgeloest, including unreadable, adds the caveat, because the month
        // then is only the January fallback.
        string quellenZusatz = aufloesung.Befund == WirtschaftsjahrBefund.Aufgeloest
            ? string.Empty
            : " Welcher Monat für diese Firma tatsächlich gilt, ist nach der Zeile darüber "
              + "nicht belegt; diese Einordnung steht deshalb unter Vorbehalt.";

        // The clamped month is passed here; the full-year check then matches the month printed in
        // the text.
        if (Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(von, bis, startmonat))
        {
            return
                $"Berichtszeitraum: {bereich} — ein volles Wirtschaftsjahr " +
                $"(gerechnet wurde mit einem Wirtschaftsjahr ab 1. {monat}, " +
                $"§ 4a EStG).{quellenZusatz} Die Regel für regelmäßig wiederkehrende " +
                "Zahlungen kurze Zeit um den Jahreswechsel (§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG) " +
                "greift auf diesem Blatt: eine solche Zahlung kurz vor oder nach dem Jahreswechsel " +
                "wird dem Wirtschaftsjahr zugeordnet, in das sie wirtschaftlich gehört, und nicht " +
                "dem Tag der Zahlung. Dieses Blatt enthält dabei nur Zahlungen, die im " +
                "Berichtszeitraum gebucht oder wertgestellt wurden: eine erst danach gebuchte und " +
                "wertgestellte Zahlung, die nach dieser Regel noch hierher gehört, steht nicht auf " +
                "diesem Blatt — und auf dem Blatt des Folgejahres steht sie ebenfalls nicht, weil " +
                "sie dort nicht hingehört. Solche Zahlungen sind von Hand zu prüfen.";
        }
        return
            $"Berichtszeitraum: {bereich} — KEIN volles Wirtschaftsjahr (gerechnet " +
            $"wurde mit einem Wirtschaftsjahr ab 1. {monat}, das zwölf Monate läuft, " +
            $"§ 4a EStG).{quellenZusatz} Die Regel für regelmäßig wiederkehrende Zahlungen " +
            "kurze Zeit um den Jahreswechsel (§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG) bleibt " +
            "für die Auswahl dieses Blattes ohne Wirkung: sie folgt hier allein dem Zahlungstag. " +
            "Eine nach der Regel in ein anderes Wirtschaftsjahr verschobene Zahlung steht deshalb " +
            "trotzdem hier — der Grund steht an ihrer Zeile —, und die Summen dieses Blattes " +
            "können denen des Jahresblattes darin widersprechen. Die EÜR nach § 4 Abs. 3 EStG " +
            "ist eine Jahresrechnung; dieses Blatt ist eine Zwischenauswertung.";
    }

    /// <summary>
    /// Ausweis für ein Blatt, das über die Rechnungs- und Belegköpfe gebaut
    /// ist: dieser Weg liest das hinterlegte Wirtschaftsjahr nicht und wendet
    /// die Regel nach § 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG nicht an.
    /// </summary>
    public static string ZeileJahresbezugNichtGeprueft(DateTime von, DateTime bis)
    {
        string bereich =
            von.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " bis " +
            bis.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        return
            $"Berichtszeitraum: {bereich}. Ob er ein volles Wirtschaftsjahr nach § 4a EStG " +
            $"umfasst, ist auf diesem Blatt NICHT geprüft: es ist über die Rechnungs- und " +
            $"Belegköpfe gebaut, und dieser Weg liest das hinterlegte Wirtschaftsjahr nicht und " +
            $"wendet die Regel für regelmäßig wiederkehrende Zahlungen kurze Zeit um den " +
            $"Jahreswechsel (§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG) überhaupt nicht an. Die EÜR " +
            $"nach § 4 Abs. 3 EStG ist eine Jahresrechnung.";
    }

    /// <summary>
    /// Callers must clamp first: 0 or 13 would print "Dezember" with no warning.
    /// </summary>
    private static string MonatsName(int monat) => monat switch
    {
        1 => "Januar",
        2 => "Februar",
        3 => "März",
        4 => "April",
        5 => "Mai",
        6 => "Juni",
        7 => "Juli",
        8 => "August",
        9 => "September",
        10 => "Oktober",
        11 => "November",
        _ => "Dezember",
    };
}
