using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Eine hinterlegte Zeile der Wirtschaftsjahr-Zeitreihe einer Firma
/// (<c>dbo.firma_wirtschaftsjahr</c>). Die Tabelle ist eine Zeitreihe:
/// zu jedem Stichtag gilt genau eine Zeile, und eine spätere Zeile legt
/// einen neuen Abschnitt fest. Der Wechsel des Wirtschaftsjahres ist ein
/// gesetzlich geregelter Ausnahmefall nach § 4a EStG — er wird nie geraten.
/// Reine Wertklasse ohne Datenzugriff, damit der Auflöser ohne Testdoppel
/// einer Datenbank prüfbar bleibt.
/// </summary>
public sealed class WirtschaftsjahrZeitraum
{
    /// <summary>Primärschlüssel der Zeile (Tabelle <c>Id int</c>).</summary>
    public int Id { get; init; }

    /// <summary>Der Mandant (<c>FirmaId int NOT NULL</c>).</summary>
    public int FirmaId { get; init; }

    /// <summary>
    /// Erster Monat des Wirtschaftsjahres, 1 bis 12 (<c>BeginnMonat
    /// tinyint</c>). Ein Wert außerhalb liegt außerhalb seiner Domäne und
    /// wird vom Auflöser als unbrauchbar verworfen.
    /// </summary>
    public int BeginnMonat { get; init; }

    /// <summary>
    /// Stichtag, ab dem diese Zeile gilt (<c>GueltigVon date NOT NULL</c>).
    /// Speicherung und Vergleich tragen keine Uhrzeit.
    /// </summary>
    public DateTime GueltigVon { get; init; }

    /// <summary>
    /// Bis wann die Zeile gilt (<c>GueltigBis date NULL</c>); leer heißt
    /// offen. Bei mehreren passenden Zeilen zu einem Tag gewinnt die mit dem
    /// jüngsten <see cref="GueltigVon"/>.
    /// </summary>
    public DateTime? GueltigBis { get; init; }

    /// <summary>
    /// Woher die Zeile stammt (<c>Quelle</c>) — im Ausweis wörtlich
    /// wiedergegeben, ohne Deutung, damit nachvollziehbar bleibt, worauf sich
    /// der Wert stützt. Ist der Wert leer, schreibt der Ausweis keine
    /// Herkunftsangabe.
    /// </summary>
    public string Quelle { get; init; } = string.Empty;
}

/// <summary>
/// Mit welchem Startmonat gerechnet wurde und aus welchem Grund. Der Ausweis
/// trägt den Zweig und erfindet eine Quelle nie: eine nicht gelesene Angabe
/// ist etwas anderes als eine verneinte oder eine sachlich unbrauchbare.
/// </summary>
public readonly struct WirtschaftsjahrAufloesung
{
    /// <summary>
    /// Stored unchecked: a value outside 1 to 12 is kept as given, and only the BeginnMonat getter
    /// falls back to January, so the raw value never reaches the report.
    /// </summary>
    private readonly int _beginnMonat;
    private readonly string? _quelle;

    /// <summary>
    /// <paramref name="zeileId"/> ist die zugrunde gelegte Zeile; er muss
    /// auf dem Zweig <see cref="WirtschaftsjahrBefund.Aufgeloest"/> gesetzt
    /// sein und sonst nicht.
    /// </summary>
    public WirtschaftsjahrAufloesung(
        int beginnMonat,
        int? zeileId,
        WirtschaftsjahrBefund befund,
        string? quelle = null)
    {
        // The constructor does not check that zeileId is set exactly on the Aufgeloest branch;
        // Herkunft and the report text depend on callers keeping that rule.
        _beginnMonat = beginnMonat;
        ZeileId = zeileId;
        Befund = befund;
        _quelle = quelle;
    }

    /// <summary>
    /// Der für die Rechnung maßgebliche Startmonat, immer 1 bis 12. Alles
    /// außerhalb seiner Domäne fällt auf das Kalenderjahr zurück, damit der
    /// Ausweis an <see cref="ZeileId"/> und <see cref="Befund"/> prüfbar
    /// bleibt.
    /// </summary>
    public int BeginnMonat => _beginnMonat is >= 1 and <= 12 ? _beginnMonat : 1;

    /// <summary>
    /// Herkunft der maßgeblichen Zeile; leer, wenn keine Zeile zugrunde liegt.
    /// </summary>
    public int? ZeileId { get; }

    /// <summary>Sachlicher Grund des Zweigs.</summary>
    public WirtschaftsjahrBefund Befund { get; }

    /// <summary>
    /// Woher die zugrunde liegende Zeile stammt; leer, wenn keine Zeile
    /// zugrunde liegt oder die Zeile keine Herkunftsangabe trägt.
    /// </summary>
    public string Quelle => _quelle ?? string.Empty;

    /// <summary>
    /// Aus welcher Quelle der maßgebliche Startmonat kommt: mit zugrunde
    /// liegender Zeile <see cref="EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr"/>,
    /// sonst <see cref="EuerWirtschaftsjahrHerkunft.FestVerdrahtet"/>. Über
    /// <see cref="ZeileId"/> geprüft, nicht über den Startmonat — eine Zeile
    /// mit Monat 1 bedeutet nicht dasselbe wie keine.
    /// </summary>
    public EuerWirtschaftsjahrHerkunft Herkunft =>
        ZeileId.HasValue
            ? EuerWirtschaftsjahrHerkunft.FirmaWirtschaftsjahr
            : EuerWirtschaftsjahrHerkunft.FestVerdrahtet;
}

/// <summary>
/// Ermittelt den Wirtschaftsjahrbeginn zu einem Stichtag aus den hinterlegten
/// Zeilen der Firma. Reines Vermittlungsstück ohne Datenzugriff.
/// </summary>
public static class Wirtschaftsjahresbeginn
{
    /// <summary>Kalenderjahr: Beginn im Januar.</summary>
    public const int Kalenderjahr = 1;

    /// <summary>
    /// Fiktion mit Begründung ohne Zeilenherkunft: <c>BeginnMonat</c> ist 1
    /// (Kalenderjahr) und wird nicht als ermittelt ausgewiesen (§ 4a EStG).
    /// </summary>
    public static WirtschaftsjahrAufloesung Fiktion(WirtschaftsjahrBefund befund) =>
        new(Kalenderjahr, null, befund);

    /// <summary>
    /// Die Zeile, die am <paramref name="stichtag"/> gilt, oder die Begründung,
    /// warum nicht. Gültig ist eine Zeile, deren
    /// <see cref="WirtschaftsjahrZeitraum.GueltigVon"/> am Stichtag oder vor ihm
    /// liegt und deren <see cref="WirtschaftsjahrZeitraum.GueltigBis"/> leer ist
    /// oder am Stichtag oder danach liegt; bei mehreren gilt die mit dem
    /// jüngsten <see cref="WirtschaftsjahrZeitraum.GueltigVon"/>. Gilt keine,
    /// ist nichts hinterlegt und der Befund lautet
    /// <see cref="WirtschaftsjahrBefund.KeineHinterlegteZeile"/>; ein Beginnmonat
    /// außerhalb von 1 bis 12 ergibt
    /// <see cref="WirtschaftsjahrBefund.ZeileUnbrauchbar"/>.
    /// </summary>
    public static WirtschaftsjahrAufloesung ZumStichtag(
        IEnumerable<WirtschaftsjahrZeitraum>? zeitraeume,
        DateTime? stichtag)
    {
        // A missing reference date is treated like "nothing stored" rather than as unreadable, so
        // the report says "not known" instead of "OPEN".
        if (!stichtag.HasValue)
        {
            return Fiktion(WirtschaftsjahrBefund.KeineHinterlegteZeile);
        }

        // The time of day is dropped so that a row whose GueltigBis is the same day still counts
        // at any hour; the row bounds are cut to the date too.
        DateTime tag = stichtag.Value.Date;
        // Bei mehreren gültigen Zeilen gewinnt der jüngste Beginn, danach
        // die höhere Zeilenkennung.
        WirtschaftsjahrZeitraum? passend = (zeitraeume ?? Enumerable.Empty<WirtschaftsjahrZeitraum>())
            .Where(z => z != null)
            .Where(z => z.GueltigVon.Date <= tag)
            .Where(z => !z.GueltigBis.HasValue || z.GueltigBis.Value.Date >= tag)
            .OrderByDescending(z => z.GueltigVon)
            .ThenByDescending(z => z.Id)
            .FirstOrDefault();
        // Null input, an empty sequence, null rows and rows with no overlap all end here with the
        // same finding.
        if (passend == null)
        {
            return Fiktion(WirtschaftsjahrBefund.KeineHinterlegteZeile);
        }

        // The test runs only on the winning row: an unusable newest row gives ZeileUnbrauchbar
        // even when an older valid row would also match, so no fall back to an older row happens.
        if (passend.BeginnMonat < 1 || passend.BeginnMonat > 12)
        {
            return Fiktion(WirtschaftsjahrBefund.ZeileUnbrauchbar);
        }

        // Only this branch passes the row id, which makes Herkunft report FirmaWirtschaftsjahr.
        return new WirtschaftsjahrAufloesung(
            passend.BeginnMonat,
            passend.Id,
            WirtschaftsjahrBefund.Aufgeloest,
            passend.Quelle);
    }

    /// <summary>
    /// Kennungen aller Zeilen, die sich mit dem Zeitraum von
    /// <paramref name="von"/> bis <paramref name="bis"/> überschneiden,
    /// aufsteigend sortiert.
    /// </summary>
    public static IReadOnlyList<int> ZeilenImZeitraum(
        IEnumerable<WirtschaftsjahrZeitraum>? zeitraeume,
        DateTime von,
        DateTime bis)
        => (zeitraeume ?? Enumerable.Empty<WirtschaftsjahrZeitraum>())
            .Where(z => z != null)
            .Where(z => z.GueltigVon.Date <= bis.Date
                        && (!z.GueltigBis.HasValue || z.GueltigBis.Value.Date >= von.Date))
            .Select(z => z.Id)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

    /// <summary>
    /// Ob der Berichtszeitraum genau ein volles Wirtschaftsjahr umfasst
    /// (§ 4a EStG): er beginnt am Ersten des Beginnmonats und endet am Tag vor
    /// demselben Datum des Folgejahres. Verglichen wird nur das Datum.
    /// </summary>
    public static bool IstVollesWirtschaftsjahr(DateTime von, DateTime bis, int wirtschaftsjahrBeginnMonat)
    {
        // Example with start month 7: 01.07.2024 to 30.06.2025 is a full year; 01.07.2024 to
        // 31.12.2024 is not, and neither is 02.07.2024 to 01.07.2025.
        DateTime anfang = von.Date;
        // The month is compared raw, not clamped, so a value outside 1 to 12 never yields true.
        if (anfang.Day == 1 && anfang.Month == wirtschaftsjahrBeginnMonat &&
            bis.Date == anfang.AddYears(1).AddDays(-1))
        {
            return true;
        }

        return false;
    }
}
