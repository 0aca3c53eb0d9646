using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine Zeile aus dbo.firma_wirtschaftsjahr: der Beginnmonat des Wirtschaftsjahrs
/// (§ 4a EStG) einer Firma mit seinem Gültigkeitszeitraum.
/// </summary>
public sealed class WirtschaftsjahrZeitraum
{
    /// <summary>Id der Zeile.</summary>
    public int  Id             { get; init; }

    /// <summary>Id der Firma.</summary>
    public int  FirmaId        { get; init; }

    /// <summary>Beginnmonat des Wirtschaftsjahrs (1 bis 12).</summary>
    public int  BeginnMonat    { get; init; }

    /// <summary>Erster Tag, an dem die Zeile gilt.</summary>
    public DateTime GueltigVon { get; init; }

    /// <summary>Letzter Tag, an dem die Zeile gilt (einschließlich; leer = offen).</summary>
    public DateTime? GueltigBis { get; init; }

    /// <summary>Herkunftsangabe der Zeile.</summary>
    public string Quelle       { get; init; } = string.Empty;
}

/// <summary>
/// Ergebnis der Auflösung des Wirtschaftsjahrs für einen Stichtag.
/// </summary>
public readonly struct WirtschaftsjahrAufloesung
{
    /// <summary>
    /// The raw month is stored unchecked and only mapped when read. A default instance therefore
    /// reads as calendar year with no row.
    /// </summary>
    private readonly int _beginnMonat;
    private readonly string? _quelle;

    public WirtschaftsjahrAufloesung(
        int beginnMonat,
        int? zeileId,
        WirtschaftsjahrBefund befund,
        string? quelle = null)
    {
        _beginnMonat = beginnMonat;
        ZeileId = zeileId;
        Befund = befund;
        _quelle = quelle;
    }

    /// <summary>Beginnmonat; außerhalb von 1 bis 12 gilt das Kalenderjahr.</summary>
    public int BeginnMonat => _beginnMonat is >= 1 and <= 12 ? _beginnMonat : Wirtschaftsjahresbeginn.Kalenderjahr;

    /// <summary>Id der verwendeten <see cref="WirtschaftsjahrZeitraum"/>-Zeile;
    /// <c>null</c>, wenn mit dem Kalenderjahr gerechnet wurde.</summary>
    public int? ZeileId { get; }

    /// <summary>Wie das Ergebnis zustande kam.</summary>
    public WirtschaftsjahrBefund Befund { get; }

    /// <summary>Herkunftsangabe der verwendeten Zeile.</summary>
    public string Quelle => _quelle ?? string.Empty;

    /// <summary>Herkunft des Wirtschaftsjahrs für den Blattkopf.</summary>
    public EuerWirtschaftsjahrHerkunft Herkunft => ZeileId.HasValue
        ? EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr
        : EuerWirtschaftsjahrHerkunft.FestVerdrahtet;
}

/// <summary>
/// Bestimmt den Beginnmonat des Wirtschaftsjahrs aus den hinterlegten Zeilen.
/// Fehlt eine Zeile oder ist sie unbrauchbar, wird mit dem Kalenderjahr gerechnet.
/// </summary>
public static class Wirtschaftsjahresbeginn
{
    /// <summary>Beginnmonat des Kalenderjahrs.</summary>
    public const int Kalenderjahr = 1;

    /// <summary>Auflösung auf das Kalenderjahr mit dem angegebenen Befund.</summary>
    public static WirtschaftsjahrAufloesung Fiktion(WirtschaftsjahrBefund befund)
        => new(Kalenderjahr, null, befund);

    /// <summary>
    /// Die am Stichtag geltende Zeile: unter den passenden gewinnt die mit dem
    /// spätesten Beginn, bei Gleichstand die höhere Id.
    /// </summary>
    public static WirtschaftsjahrAufloesung ZumStichtag(
        IEnumerable<WirtschaftsjahrZeitraum> zeitraeume,
        DateTime? stichtag)
    {
        // A missing reference date is treated like a missing row, not as unreadable data.
        if (!stichtag.HasValue)
        {
            return Fiktion(WirtschaftsjahrBefund.KeineHinterlegteZeile);
        }

        var tag = stichtag.Value.Date;

        // GueltigBis is inclusive. A row running 01.01.2024 to 31.12.2024 covers 31.12.2024 but
        // not 01.01.2025. Ties on GueltigVon go to the higher Id, as in
        // UmsatzsteuerStatus.ZumStichtag.
        var zeile = (zeitraeume ?? [])
            .Where(z => z is not null)
            .Where(z => z.GueltigVon.Date <= tag)
            .Where(z => !z.GueltigBis.HasValue || z.GueltigBis.Value.Date >= tag)
            .OrderByDescending(z => z.GueltigVon)
            .ThenByDescending(z => z.Id)
            .FirstOrDefault();

        if (zeile is null)
        {
            return Fiktion(WirtschaftsjahrBefund.KeineHinterlegteZeile);
        }

        // A winning row with a bad month is not skipped in favour of an older valid row. The
        // result falls back to the calendar year and is flagged as unusable, so the sheet can say
        // why.
        if (zeile.BeginnMonat is < 1 or > 12)
        {
            return Fiktion(WirtschaftsjahrBefund.ZeileUnbrauchbar);
        }

        return new WirtschaftsjahrAufloesung(
            zeile.BeginnMonat,
            zeile.Id,
            WirtschaftsjahrBefund.Aufgeloest,
            zeile.Quelle);
    }

    /// <summary>
    /// Ids aller Zeilen, deren Gültigkeit den Zeitraum von/bis berührt, aufsteigend
    /// und ohne Doppel.
    /// </summary>
    public static IReadOnlyList<int> ZeilenImZeitraum(
        IEnumerable<WirtschaftsjahrZeitraum> zeitraeume,
        DateTime von,
        DateTime bis)
        => (zeitraeume ?? [])
            .Where(z => z is not null)
            .Where(z => z.GueltigVon.Date <= bis.Date
                        && (!z.GueltigBis.HasValue || z.GueltigBis.Value.Date >= von.Date))
            .Select(z => z.Id)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

    /// <summary>
    /// Ob von/bis genau ein Wirtschaftsjahr umfasst, das am Ersten des Beginnmonats
    /// beginnt und zwölf Monate läuft.
    /// </summary>
    public static bool IstVollesWirtschaftsjahr(
        DateTime von,
        DateTime bis,
        int wirtschaftsjahrBeginnMonat)
        => von.Date.Day == 1
           && von.Date.Month == wirtschaftsjahrBeginnMonat
           && bis.Date == von.Date.AddYears(1).AddDays(-1);
}

/// <summary>
/// Die Vorbehaltszeilen zum Wirtschaftsjahr auf dem EÜR-Blatt.
/// </summary>
public static class EuerWirtschaftsjahrVorbehalt
{
    /// <summary>
    /// The default branch covers KeineHinterlegteZeile and any other finding. Only Aufgeloest names
    /// a row Id, because only that finding carries one.
    /// </summary>
    public static string Zeile(WirtschaftsjahrAufloesung aufloesung)
    {
        // For every finding except Aufgeloest, BeginnMonat is 1 here. The name is only used in the
        // Aufgeloest text.
        var monatName = MonatsName(aufloesung.BeginnMonat);

        // NichtLesbar and the default branch both report the calendar year. They differ on
        // purpose: the first leaves a deviating business year open, while the second reports that
        // nothing is stored.
        return aufloesung.Befund switch
        {
            WirtschaftsjahrBefund.Aufgeloest =>
                $"Wirtschaftsjahr dieses Berichts: Beginn im {monatName} (§ 4a EStG), " +
                $"aufgelöst aus der hinterlegten Zeile {aufloesung.ZeileId} " +
                $"in dbo.firma_wirtschaftsjahr" +
                (string.IsNullOrWhiteSpace(aufloesung.Quelle)
                ? " (diese Zeile trägt keine Herkunftsangabe)."
                : $" (Herkunft dieser Zeile: {aufloesung.Quelle.Trim()})."),
            WirtschaftsjahrBefund.ZeileUnbrauchbar =>
                "Wirtschaftsjahr dieses Berichts: für diesen Zeitraum ist " +
                "eine Zeile in dbo.firma_wirtschaftsjahr hinterlegt, ihr Beginnmonat " +
                "liegt aber außerhalb von 1 bis 12. Gerechnet wurde mit dem " +
                "Kalenderjahr; der Wert wurde nicht geraten, sondern verworfen.",
            WirtschaftsjahrBefund.NichtLesbar =>
                "Wirtschaftsjahr dieses Berichts: Kalenderjahr (Januar bis Dezember). " +
                "Die Angabe in dbo.firma_wirtschaftsjahr konnte für diesen Bericht nicht gelesen " +
                "werden — ob dort ein abweichendes Wirtschaftsjahr nach § 4a EStG steht, ist damit " +
                "OFFEN und nicht verneint. " +
                "Die Perioden dieses Blattes sind nach dem Kalenderjahr geschnitten.",
            _ =>
                "Wirtschaftsjahr dieses Berichts: Kalenderjahr (Januar bis Dezember). " +
                "Für diesen Zeitraum ist in dbo.firma_wirtschaftsjahr nichts hinterlegt — " +
                "ein abweichendes Wirtschaftsjahr nach § 4a EStG ist damit nicht nachgewiesen, " +
                "sondern nur nicht bekannt."
        };
    }

    /// <summary>Der Monat als Name.</summary>
    public static string MonatsNameOeffentlich(int monat)
        => MonatsName(monat);

    /// <summary>
    /// Die Blattzeile zum Berichtszeitraum: ob er ein volles Wirtschaftsjahr ist und
    /// was das für die Regel zu regelmäßig wiederkehrenden Zahlungen bedeutet.
    /// </summary>
    public static string ZeileVollesWirtschaftsjahr(
        DateTime von,
        DateTime bis,
        WirtschaftsjahrAufloesung aufloesung)
    {
        // A fixed pattern with the invariant culture gives the same text under any thread culture,
        // for example "01.07.2025 bis 30.06.2026".
        var zeitraum = $"{von.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} bis {bis.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}";
        // The getter keeps this within 1 to 12, so MonatsName never reaches its December fallback
        // from here.
        var monat = aufloesung.BeginnMonat;
        var monatName = MonatsName(monat);
        // The caveat is added whenever the month did not come from a stored row, because then
        // January is only assumed.
        var vorbehalt = aufloesung.Befund == WirtschaftsjahrBefund.Aufgeloest
            ? string.Empty
            : " Welcher Monat für diese Firma tatsächlich gilt, ist nach der Zeile " +
              "darüber nicht belegt; diese Einordnung steht deshalb unter Vorbehalt.";

        // With month 7, 01.07.2025 to 30.06.2026 is a full year. Ending on 01.07.2026, or starting
        // on 02.07.2025, is not.
        if (Wirtschaftsjahresbeginn.IstVollesWirtschaftsjahr(von, bis, monat))
        {
            return
                $"Berichtszeitraum: {zeitraum} — ein volles Wirtschaftsjahr " +
                $"(gerechnet wurde mit einem Wirtschaftsjahr ab 1. {monatName}, " +
                $"§ 4a EStG).{vorbehalt} " +
                "Die Regel für regelmäßig wiederkehrende " +
                "Zahlungen kurze Zeit um den Jahreswechsel (§ 11 Abs. 1 Satz 2 / " +
                "Abs. 2 Satz 2 EStG) greift auf diesem Blatt: eine solche Zahlung " +
                "kurz vor oder nach dem Jahreswechsel wird dem Wirtschaftsjahr zugeordnet, in das " +
                "sie wirtschaftlich gehört, und nicht dem Tag der Zahlung. Dieses " +
                "Blatt enthält dabei nur Zahlungen, die im Berichtszeitraum gebucht " +
                "oder wertgestellt wurden: eine erst danach gebuchte und wertgestellte " +
                "Zahlung, die nach dieser Regel noch hierher gehört, steht nicht auf " +
                "diesem Blatt — und auf dem Blatt des Folgejahres steht sie ebenfalls " +
                "nicht, weil sie dort nicht hingehört. Solche Zahlungen sind von Hand " +
                "zu prüfen.";
        }

        return
            $"Berichtszeitraum: {zeitraum} — KEIN volles Wirtschaftsjahr (gerechnet " +
            $"wurde mit einem Wirtschaftsjahr ab 1. {monatName}, das zwölf Monate läuft, " +
            $"§ 4a EStG).{vorbehalt} Die Regel für regelmäßig wiederkehrende Zahlungen " +
            "kurze Zeit um den Jahreswechsel (§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG) " +
            "bleibt für die Auswahl dieses Blattes ohne Wirkung: sie folgt hier allein " +
            "dem Zahlungstag. Eine nach der Regel in ein anderes Wirtschaftsjahr " +
            "verschobene Zahlung steht deshalb trotzdem hier — der Grund steht an ihrer " +
            "Zeile —, und die Summen dieses Blattes können denen des Jahresblattes " +
            "darin widersprechen. Die EÜR nach § 4 Abs. 3 EStG ist eine Jahresrechnung; " +
            "dieses Blatt ist eine Zwischenauswertung.";
    }

    /// <summary>
    /// Die Blattzeile für ein Blatt, das über die Rechnungs- und Belegköpfe gebaut ist:
    /// dort wird weder das volle Wirtschaftsjahr geprüft noch die Regel zu regelmäßig
    /// wiederkehrenden Zahlungen angewandt.
    /// </summary>
    public static string ZeileJahresbezugNichtGeprueft(DateTime von, DateTime bis)
    {
        // Same fixed date format as in ZeileVollesWirtschaftsjahr, independent of thread culture.
        var zeitraum = $"{von.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} bis {bis.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}";

        return
            $"Berichtszeitraum: {zeitraum}. Ob er ein volles Wirtschaftsjahr nach " +
            "§ 4a EStG umfasst, ist auf diesem Blatt NICHT geprüft: es ist " +
            "über die Rechnungs- und Belegköpfe gebaut, und dieser Weg liest das " +
            "hinterlegte Wirtschaftsjahr nicht und wendet die Regel für " +
            "regelmäßig wiederkehrende Zahlungen kurze Zeit um den Jahreswechsel " +
            "(§ 11 Abs. 1 Satz 2 / Abs. 2 Satz 2 EStG) überhaupt nicht an. Die EÜR nach " +
            "§ 4 Abs. 3 EStG ist eine Jahresrechnung.";
    }

    /// <summary>
    /// Der deutsche Monatsname; jeder Wert außerhalb von 1 bis 11 ergibt Dezember.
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
        _ => "Dezember"
    };
}
