using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Der gesamte Inhalt genau eines Kampagnen-Berichts — die Daten für Excel (zweites Blatt) und PDF.
///
/// Der Bericht ist eine <b>Auswertung</b>, nicht der Ort, an dem Dokumente dauerhaft leben.
/// Deshalb ist er eindeutig an eine Version gebunden und wird nie unsichtbar ausgetauscht:
/// ändern sich Zahlen durch ein ausdrückliches Storno (nachtragendes Buchen), ist das eine
/// neue Version, keine Überschreibung (<see cref="InventurKampagnenBericht.ErsetztVersionId"/>).
///
/// Kein Geschäftswert wird hier berechnet; die Summen kommen aus SQL, die Dokumente entstehen
/// aus den <see cref="InventurKampagnenBerichtPosition"/>en. <see cref="WertSichtbar"/> und
/// <see cref="PositionenNichtFestgeschrieben"/> sind <i>Informationen</i>, die der Ersteller
/// aus den bereits geladenen Daten ableitet. Der Bericht legt fest, <i>was</i> in den
/// Dokumenten erscheint (<see cref="SollSichtbar"/>, Blindzähler).
///
/// Die Listen sind bereits gekappt (<see cref="AbweichungenImDokument"/> /
/// <see cref="SitzungenImDokument"/>) — die Excel-Datei führt alle Positionen.
/// </summary>
public sealed record InventurKampagnenBerichtDaten(
    string Firmenname,
    string Bezeichnung,
    string Typ,
    DateTime Stichtag,
    string Phase,
    InventurKampagneStatus Status,
    string VerantwortlichName,
    DateTime? AbgeschlossenAm,
    string AbgeschlossenVonName,
    bool Blindzaehlung,
    bool SollSichtbar,
    bool WurdeWiederGeoeffnet,
    InventurKampagnenBerichtKennzahlen Kennzahlen,
    DateTime? GebuchtAm,
    IReadOnlyList<InventurKampagnenBerichtBereich> Bereiche,
    IReadOnlyList<InventurKampagnenBerichtAbweichung> Abweichungen,
    IReadOnlyList<InventurKampagnenBerichtSitzung> Sitzungen,
    IReadOnlyList<InventurKampagnenBerichtPosition> Positionen,
    bool ProtokollVerfuegbar,
    IReadOnlyList<InventurKampagnenBerichtProtokoll> Protokoll,
    string ErstelltVonName,
    DateTime ErstelltAm,
    bool WertSichtbar = false,
    int PositionenNichtFestgeschrieben = 0)
{
    /// <summary>Im PDF zeigen wir so viele Abweichungen (sortiert nach Betrag absteigend).</summary>
    public const int AbweichungenImDokument = 300;

    /// <summary>Sitzungen-Übersicht im PDF (sortiert nach Sitzungsnummer).</summary>
    public const int SitzungenImDokument = 400;

    /// <summary>
    /// The valuation basis stated here (net purchase price, fixed at booking, otherwise as of
    /// creation) must match BewertungHinweisFormat, which counts the positions that fall back to
    /// the current price.
    /// </summary>
    public const string Sachhinweis =
        "Dieser Bericht fasst die körperlich festgestellten Mengen der Sitzungen einer " +
        "Inventur-Kampagne und die daraus gebuchten Bestandsänderungen zusammen. " +
        "Eine bilanzielle Bewertung ist nicht Teil dieses Berichts; ausgewiesene " +
        "Differenzwerte sind rechnerische Größen zum Einkaufspreis netto der Artikel " +
        "(beim Buchen festgeschrieben, sonst Stand der Erstellung).";

    public const string AbweichungenOhneRechtHinweis =
        "Abweichungen und Sollmengen werden nur mit dem Recht „Sollmengen sehen“ gezeigt.";

    /// <summary>
    /// Composite format with {0} as the number of rows shown and {1} as the full count, e.g. 300 of
    /// 1250 deviations gives "die ersten 300 von 1250 Zeilen". The two arguments must not be
    /// swapped.
    /// </summary>
    public const string GekapptHinweisFormat =
        "Gezeigt werden die ersten {0} von {1} Zeilen — vollständig in der Excel-Datei.";

    public const string ProtokollFehltHinweis =
        "Das Protokoll ist nicht verfügbar (Migration 246 fehlt).";

    public const string WiederGeoeffnetHinweis =
        "Die Kampagne wurde nach einem Abschluss wieder geöffnet — Benutzer, Zeitpunkt " +
        "und Begründung stehen im Protokoll.";

    /// <summary>
    /// Points readers to the Excel file, which carries every position of every session with no row
    /// limit.
    /// </summary>
    public const string PositionenNurInExcelHinweis =
        "Die einzelnen Positionen aller Sitzungen stehen vollständig in der Excel-Datei.";

    /// <summary>
    /// Zeile unter dem Wert-Block, wenn Positionen keinen festgeschriebenen Preis haben.
    /// </summary>
    public const string BewertungHinweisFormat =
        "{0} Positionen ohne Einkaufspreis – nicht bewertet · " +
        "{1} gebuchte Positionen ohne festgeschriebenen Einkaufspreis – " +
        "zum aktuellen Einkaufspreis gerechnet";
}
