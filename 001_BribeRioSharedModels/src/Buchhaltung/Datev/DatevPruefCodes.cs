/*
 * Defines the string codes that the DATEV export checks report, grouped as header, row-filter and
 * per-document codes, and collects every one of them in Alle. DatevHinweis turns a code and its
 * values into a Pruefhinweis with the source "datev_export". Sperre, Zurueckgehalten and Info all
 * go through Baue, which points the hint at one incoming document by its id; they differ only in
 * severity, in whether saving is blocked, and in whether a field is named. Kopf builds hints that
 * belong to no document, and these block saving only when sperrt is true. Extra values passed to
 * any builder become comparison entries keyed by their position.
 */
using BribeRio.SharedModels.Hinweise;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Alle Pruefcodes des DATEV-Exports, in einer Liste.
/// </summary>
public static class DatevPruefCodes
{
    // Kopf der Ablage
    /// <summary>Kein aktiver Kontenrahmen ausgewaehlt.</summary>
    public const string KontenrahmenOffen = "datev_kontenrahmen_offen";
    /// <summary>Die Kontoart eines Kontos widerspricht dem ausgewaehlten Kontenrahmen.</summary>
    public const string KontenrahmenWiderspruch = "datev_kontenrahmen_widerspruch";
    public const string ZeitraumUmgekehrt = "datev_zeitraum_umgekehrt";
    /// <summary>
    /// The stored code is the string value, not the constant name, and here and at several other
    /// constants the value is shortened, so renaming a constant leaves the code unchanged while
    /// editing a string changes it.
    /// </summary>
    public const string ZeitraumUeberWirtschaftsjahr = "datev_zeitraum_ueber_wj";
    public const string WaehrungNichtEur = "datev_waehrung_nicht_eur";
    public const string JournalFehlt = "datev_journal_fehlt";
    public const string ZuVieleZeilen = "datev_zu_viele_zeilen";
    public const string OnlineMonat = "datev_online_monat";
    public const string KatalogjahrAbweichend = "datev_katalogjahr";
    public const string SachkontenlaengeAnnahme = "datev_sachkontenlaenge";
    public const string KeineBuchungen = "datev_keine_buchungen";

    // Zeilenfilter
    public const string Spiegelbeleg = "datev_spiegelbeleg";
    public const string Storniert = "datev_storniert";
    public const string Archiviert = "datev_archiviert";
    public const string FreigabeOffen = "datev_freigabe_offen";
    public const string BereitsExportiert = "datev_bereits_exportiert";
    public const string NachExportGeaendert = "datev_nach_export_geaendert";
    public const string Ausgenommen = "datev_ausgenommen";
    public const string BelegtypNichtUnterstuetzt = "datev_belegtyp";

    // Pro Beleg
    public const string BetragNull = "datev_betrag_null";
    public const string KontoFehlt = "datev_konto_fehlt";
    /// <summary>
    /// Ungueltig, Unbekannt and Sammelkonto mirror the three error keys of DatevKontoPruefung, and
    /// the Gegenkonto codes below repeat them for the contra account.
    /// </summary>
    public const string KontoUngueltig = "datev_konto_ungueltig";
    public const string KontoUnbekannt = "datev_konto_unbekannt";
    public const string KontoSammelkonto = "datev_konto_sammelkonto";
    public const string KontoKeinAufwand = "datev_konto_kein_aufwand";
    public const string KategorieNichtAufloesbar = "datev_kategorie";
    public const string GegenkontoFehlt = "datev_gegenkonto_fehlt";
    public const string GegenkontoUngueltig = "datev_gegenkonto_ungueltig";
    public const string GegenkontoUnbekannt = "datev_gegenkonto_unbekannt";
    public const string GegenkontoSammelkonto = "datev_gegenkonto_sammelkonto";
    public const string KontoGleichGegenkonto = "datev_konto_gleich_gegenkonto";
    public const string AufteilungSumme = "datev_aufteilung_summe";
    public const string AufteilungBetraegeFehlen = "datev_aufteilung_betraege";
    public const string KontierungUnbestaetigt = "datev_kontierung_unbestaetigt";
    public const string BuAufAutomatikkonto = "datev_bu_automatikkonto";
    public const string BuFehlt = "datev_bu_fehlt";
    public const string BuUngueltig = "datev_bu_ungueltig";
    public const string BelegfeldLeer = "datev_belegfeld_leer";
    public const string BelegfeldZuLang = "datev_belegfeld_zu_lang";
    public const string BelegfeldKollision = "datev_belegfeld_kollision";
    public const string KostenstelleUngueltig = "datev_kostenstelle";
    public const string ZeichenNichtDarstellbar = "datev_zeichen";
    public const string BetragZuGross = "datev_betrag_zu_gross";
    public const string AutomatikSteuersatzAbweichend = "datev_automatik_steuersatz";
    public const string BelegUnstimmig = "datev_beleg_unstimmig";
    public const string SteuerfallNichtUnterstuetzt = "datev_steuerfall";

    /// <summary>
    /// Holds each of the 46 constants declared above exactly once, in declaration order; a new code
    /// must also be added here or it will be missing from this list.
    /// </summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        // Kopf
        KontenrahmenOffen, KontenrahmenWiderspruch, ZeitraumUmgekehrt, ZeitraumUeberWirtschaftsjahr, WaehrungNichtEur,
        JournalFehlt, ZuVieleZeilen, OnlineMonat, KatalogjahrAbweichend, SachkontenlaengeAnnahme, KeineBuchungen,
        // Zeilen
        Spiegelbeleg, Storniert, Archiviert, FreigabeOffen, BereitsExportiert, NachExportGeaendert, Ausgenommen, BelegtypNichtUnterstuetzt,
        // Belege
        BetragNull, KontoFehlt, KontoUngueltig, KontoUnbekannt, KontoSammelkonto, KontoKeinAufwand, KategorieNichtAufloesbar,
        GegenkontoFehlt, GegenkontoUngueltig, GegenkontoUnbekannt, GegenkontoSammelkonto, KontoGleichGegenkonto,
        AufteilungSumme, AufteilungBetraegeFehlen, KontierungUnbestaetigt,
        BuAufAutomatikkonto, BuFehlt, BuUngueltig,
        BelegfeldLeer, BelegfeldZuLang, BelegfeldKollision, KostenstelleUngueltig, ZeichenNichtDarstellbar,
        BetragZuGross,
        AutomatikSteuersatzAbweichend,
        BelegUnstimmig, SteuerfallNichtUnterstuetzt,
    ];
}

/// <summary>Hilfen, um DATEV-Pruefungen in den zentralen Vertrag <see cref="Pruefhinweis"/> zu bauen.</summary>
public static class DatevHinweis
{
    /// <summary>Quellsystem aller DATEV-Hinweise.</summary>
    public const string Quelle = "datev_export";

    /// <summary>Harter Feldbefund, der den Export dieses Belegs sperrt.</summary>
    public static Pruefhinweis Sperre(string code, int belegId, string anzeige, string feld, params string[] werte) =>
        Baue(code, HinweisSchwere.Kritisch, true, belegId, anzeige, feld, werte);

    /// <summary>
    /// Gives a non-blocking warning with no field, so the hint points at the document as a whole
    /// rather than at one input.
    /// </summary>
    public static Pruefhinweis Zurueckgehalten(string code, int belegId, string anzeige, params string[] werte) =>
        Baue(code, HinweisSchwere.Warnung, false, belegId, anzeige, null, werte);

    /// <summary>
    /// Works like Zurueckgehalten but with Info severity, for findings that neither block nor warn.
    /// </summary>
    public static Pruefhinweis Info(string code, int belegId, string anzeige, params string[] werte) =>
        Baue(code, HinweisSchwere.Info, false, belegId, anzeige, null, werte);

    /// <summary>Hinweis ohne einzelnen Beleg (fehlender Kontenrahmen, ueberschrittener Zeitraum usw.).</summary>
    public static Pruefhinweis Kopf(string code, bool sperrt, params string[] werte) => new()
    {
        Code = code,
        Schwere = sperrt ? HinweisSchwere.Kritisch : HinweisSchwere.Info,
        SperrtSpeichern = sperrt,
        Quelle = Quelle,
        Vergleich = Werte(werte),
    };

    /// <summary>
    /// Every document hint is built here: the record and the target both use the kind
    /// "eingangsbeleg" and the same id string, and only Sperre passes a field name.
    /// </summary>
    private static Pruefhinweis Baue(string code, HinweisSchwere schwere, bool sperrt, int belegId, string anzeige, string? feld, string[] werte)
    {
        // Invariant culture keeps the id string free of culture formatting, so belegId 1234 always
        // becomes "1234".
        var ziel = belegId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A null display text becomes "", so the record always carries a string.
        return new Pruefhinweis
        {
            Code = code,
            Schwere = schwere,
            SperrtSpeichern = sperrt,
            Quelle = Quelle,
            Datensatz = new HinweisDatensatz("eingangsbeleg", ziel, anzeige ?? ""),
            Ziel = new HinweisZiel("eingangsbeleg", ziel) { Feld = feld },
            Vergleich = Werte(werte),
        };
    }

    /// <summary>Schluessel sind positionsbasiert.</summary>
    private static IReadOnlyList<HinweisVergleichswert> Werte(string[] werte)
    {
        // A call with no extra values gets an empty params array and returns the shared empty
        // array; an explicit null is handled the same way.
        if (werte is null || werte.Length == 0) return Array.Empty<HinweisVergleichswert>();
        var ergebnis = new HinweisVergleichswert[werte.Length];
        // Keys are the positions, so Werte("4400", "3400") yields "0"→"4400" and "1"→"3400", and a
        // null entry becomes "". Callers must keep the order of values stable for each code.
        for (var i = 0; i < werte.Length; i++)
            ergebnis[i] = new HinweisVergleichswert(i.ToString(System.Globalization.CultureInfo.InvariantCulture), werte[i] ?? "");
        return ergebnis;
    }
}
