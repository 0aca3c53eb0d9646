/*
 * Classifies DATEV account numbers and turns pre-check findings into review hints. Pruefe trims
 * and checks the input, derives its bounds from the ledger-account length, and returns a
 * DatevKontoBefund holding the kind, the canonical number, optional catalog info and an error
 * code. The catalog lookup runs only when a catalog is passed. DatevPruefCodes supplies the hint
 * codes, and DatevHinweis wraps a code, a document id and display values into a Pruefhinweis with
 * a severity and a blocking flag; nothing here keeps state.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Pruefung von Kontonummern: ohne Katalog reine Beschaffenheitspruefung,
/// mit Katalog zusaetzlich Bekanntheit und Sammelkonto.
/// </summary>
public static class DatevKontoPruefung
{
    /// <summary>
    /// These strings fill the last argument of DatevKontoBefund, where null means the account
    /// passed.
    /// </summary>
    public const string FehlerUngueltig = "ungueltig";
    public const string FehlerUnbekannt = "unbekannt";
    public const string FehlerSammelkonto = "sammelkonto";

    /// <param name="sachkontenlaenge">Laenge 4–8; sonst Annahme 4.</param>
    /// <param name="katalog">null = reine Beschaffenheitspruefung, die
    /// Katalogpruefungen entfallen.</param>
    public static DatevKontoBefund Pruefe(
        string konto,
        byte sachkontenlaenge,
        IDatevKontenNachschlag katalog)
    {
        // A null account becomes empty, which the next check rejects; surrounding whitespace is
        // tolerated.
        var eingabe = (konto ?? "").Trim();
        // At most nine ASCII digits: signs, spaces and non-ASCII digits fail, so the long.Parse
        // below cannot throw or overflow, and nine digits cover the highest instance bound of 10^9
        // at length 8.
        if (eingabe.Length > 9 || eingabe.Length == 0 ||
            !eingabe.All(char.IsAsciiDigit))
        {
            return new DatevKontoBefund(
                DatevKontoArt.Ungueltig, eingabe, null, FehlerUngueltig);
        }

        // Kanonische Schreibweise ohne fuehrende Nullen.
        long n = long.Parse(eingabe, CultureInfo.InvariantCulture);
        // Any length outside 4–8, including 0, falls back to 4.
        byte laenge = sachkontenlaenge >= 4 && sachkontenlaenge <= 8
            ? sachkontenlaenge
            : (byte)4;
        // Example with length 4: sachGrenze is 10000 and instanzGrenze is 100000, so 1–9999 are
        // ledger accounts, 10000–99999 are person accounts, and 100000 or more is invalid.
        long sachGrenze = Zehnhoch(laenge);
        long instanzGrenze = Zehnhoch(laenge + 1);
        // Leading zeros are dropped, e.g. "0042" becomes "42"; every later result reports this
        // form.
        string kanonisch = n.ToString(CultureInfo.InvariantCulture);

        // Ab der Sachkontengrenze ist das Konto ein Personenkonto; 0 und alles
        // ab der Instanzgrenze ist ungueltig.
        if (n == 0 || n >= instanzGrenze)
        {
            // Example with length 4: "0000" and "100000" land here.
            return new DatevKontoBefund(
                DatevKontoArt.Ungueltig, kanonisch, null, FehlerUngueltig);
        }
        if (n >= sachGrenze)
        {
            // Person accounts skip the length and catalog checks entirely.
            return new DatevKontoBefund(DatevKontoArt.Personenkonto, kanonisch, null, null);
        }
        // Bei Laenge 5–8 muss ein Sachkonto mit allen Stellen eingegeben sein.
        if (laenge > 4 && eingabe.Length < laenge)
        {
            // The input's own length counts here, so leading zeros matter: at length 6, "1200"
            // fails while "001200" passes, and the kind is still reported as Sachkonto.
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, kanonisch, null, FehlerUngueltig);
        }
        // Without a catalog a well-formed ledger account ends here with no error.
        if (katalog == null)
        {
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, kanonisch, null, null);
        }
        // The number is padded to the full ledger length and cut to its first four digits, so the
        // catalog is keyed by that prefix: at length 4, "42" is looked up as "0042"; at length 6,
        // "120000" as "1200".
        string padded = kanonisch.PadLeft(laenge, '0')[..4];
        var info = katalog.Finde(padded);
        if (info == null)
        {
            // An account missing from the catalog carries no info.
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, kanonisch, null, FehlerUnbekannt);
        }
        if (info.IstSammelkonto)
        {
            // A collective account keeps its catalog info, so the caller can still show it next to
            // the error.
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, kanonisch, info, FehlerSammelkonto);
        }
        return new DatevKontoBefund(DatevKontoArt.Sachkonto, kanonisch, info, null);
    }

    /// <summary>
    /// Computes 10^n by repeated multiplication; Pruefe calls it only with 4 to 9, so the result
    /// stays far below the long range.
    /// </summary>
    private static long Zehnhoch(int n)
    {
        long r = 1;
        for (int i = 0; i < n; i++)
        {
            r *= 10;
        }
        return r;
    }
}

/// <summary>Hinweiscodes der DATEV-Vorpruefung.</summary>
public static class DatevPruefCodes
{
    // Abschlusskopf
    public const string KontenrahmenOffen = "datev_kontenrahmen_offen";
    public const string KontenrahmenWiderspruch = "datev_kontenrahmen_widerspruch";
    public const string ZeitraumUmgekehrt = "datev_zeitraum_umgekehrt";
    public const string ZeitraumUeberWirtschaftsjahr = "datev_zeitraum_ueber_wj";
    public const string WaehrungNichtEur = "datev_waehrung_nicht_eur";
    public const string JournalFehlt = "datev_journal_fehlt";
    public const string ZuVieleZeilen = "datev_zu_viele_zeilen";
    public const string KatalogjahrAbweichend = "datev_katalogjahr";
    public const string SachkontenlaengeAnnahme = "datev_sachkontenlaenge";
    public const string KeineBuchungen = "datev_keine_buchungen";
    public const string Spiegelbeleg = "datev_spiegelbeleg";

    // Beleg ausgenommen/betroffen
    public const string Storniert = "datev_storniert";
    public const string Archiviert = "datev_archiviert";
    public const string FreigabeOffen = "datev_freigabe_offen";
    public const string BereitsExportiert = "datev_bereits_exportiert";
    public const string NachExportGeaendert = "datev_nach_export_geaendert";
    public const string Ausgenommen = "datev_ausgenommen";
    public const string BelegtypNichtUnterstuetzt = "datev_belegtyp";
    public const string BetragNull = "datev_betrag_null";

    // Konto
    public const string KontoFehlt = "datev_konto_fehlt";
    public const string KontoUngueltig = "datev_konto_ungueltig";
    public const string KontoUnbekannt = "datev_konto_unbekannt";
    public const string KontoSammelkonto = "datev_konto_sammelkonto";
    public const string KontoKeinAufwand = "datev_konto_kein_aufwand";
    public const string KategorieNichtAufloesbar = "datev_kategorie";

    // Gegenkonto
    public const string GegenkontoFehlt = "datev_gegenkonto_fehlt";
    public const string GegenkontoUngueltig = "datev_gegenkonto_ungueltig";
    public const string GegenkontoUnbekannt = "datev_gegenkonto_unbekannt";
    public const string GegenkontoSammelkonto = "datev_gegenkonto_sammelkonto";
    public const string KontoGleichGegenkonto = "datev_konto_gleich_gegenkonto";

    // Aufteilung
    public const string AufteilungSumme = "datev_aufteilung_summe";
    public const string AufteilungBetraegeFehlen = "datev_aufteilung_betraege";

    // Kontierungsfreigabe
    public const string KontierungUnbestaetigt = "datev_kontierung_unbestaetigt";

    // Steuerautomatik
    public const string BuAufAutomatikkonto = "datev_bu_automatikkonto";
    public const string BuFehlt = "datev_bu_fehlt";
    public const string BuUngueltig = "datev_bu_ungueltig";

    // Belegfeld 1
    public const string BelegfeldLeer = "datev_belegfeld_leer";
    public const string BelegfeldZuLang = "datev_belegfeld_zu_lang";
    public const string BelegfeldKollision = "datev_belegfeld_kollision";

    public const string KostenstelleUngueltig = "datev_kostenstelle";
    public const string ZeichenNichtDarstellbar = "datev_zeichen";
    public const string BetragZuGross = "datev_betrag_zu_gross";

    public const string AutomatikSteuersatzAbweichend = "datev_automatik_steuersatz";
    public const string BelegUnstimmig = "datev_beleg_unstimmig";
    /// <summary>
    /// This and every other code constant above also appears in Alle, in declaration order, so a
    /// new code needs an entry there as well.
    /// </summary>
    public const string SteuerfallNichtUnterstuetzt = "datev_steuerfall";

    /// <summary>Geschlossene Menge der bekannten Codes.</summary>
    public static IReadOnlyList<string> Alle { get; } =
    [
        KontenrahmenOffen, KontenrahmenWiderspruch, ZeitraumUmgekehrt,
        ZeitraumUeberWirtschaftsjahr, WaehrungNichtEur, JournalFehlt,
        ZuVieleZeilen, KatalogjahrAbweichend, SachkontenlaengeAnnahme,
        KeineBuchungen, Spiegelbeleg,
        Storniert, Archiviert, FreigabeOffen, BereitsExportiert,
        NachExportGeaendert, Ausgenommen, BelegtypNichtUnterstuetzt,
        BetragNull, KontoFehlt, KontoUngueltig, KontoUnbekannt,
        KontoSammelkonto, KontoKeinAufwand, KategorieNichtAufloesbar,
        GegenkontoFehlt, GegenkontoUngueltig, GegenkontoUnbekannt,
        GegenkontoSammelkonto, KontoGleichGegenkonto, AufteilungSumme,
        AufteilungBetraegeFehlen, KontierungUnbestaetigt,
        BuAufAutomatikkonto, BuFehlt, BuUngueltig,
        BelegfeldLeer, BelegfeldZuLang, BelegfeldKollision,
        KostenstelleUngueltig, ZeichenNichtDarstellbar, BetragZuGross,
        AutomatikSteuersatzAbweichend, BelegUnstimmig,
        SteuerfallNichtUnterstuetzt,
    ];
}

/// <summary>Hinweiskonventionen der DATEV-Vorpruefung.</summary>
public static class DatevHinweis
{
    /// <summary>
    /// Set as the source on every hint built by this class.
    /// </summary>
    public const string Quelle = "datev_export";

    /// <summary>Sperre + Direktsprung.</summary>
    public static BribeRio.SharedModels.Hinweise.Pruefhinweis Sperre(
        string code, int belegId, string anzeige, string? feld, params string[] werte)
        => Baue(code, BribeRio.SharedModels.Hinweise.HinweisSchwere.Kritisch,
            sperrt: true, belegId, anzeige, feld, werte);

    /// <summary>
    /// A held-back document gets a warning that does not block saving and has no target field,
    /// unlike Sperre, which is critical, blocks and may name a field.
    /// </summary>
    public static BribeRio.SharedModels.Hinweise.Pruefhinweis Zurueckgehalten(
        string code, int belegId, string anzeige, params string[] werte)
        => Baue(code, BribeRio.SharedModels.Hinweise.HinweisSchwere.Warnung,
            sperrt: false, belegId, anzeige, feld: null, werte);

    /// <summary>
    /// Same shape as Zurueckgehalten, but with Info severity.
    /// </summary>
    public static BribeRio.SharedModels.Hinweise.Pruefhinweis Info(
        string code, int belegId, string anzeige, params string[] werte)
        => Baue(code, BribeRio.SharedModels.Hinweise.HinweisSchwere.Info,
            sperrt: false, belegId, anzeige, feld: null, werte);

    /// <summary>
    /// Header hints set no Datensatz or Ziel, so they point at no single document; the sperrt flag
    /// alone picks between Kritisch with blocking and Info without it.
    /// </summary>
    public static BribeRio.SharedModels.Hinweise.Pruefhinweis Kopf(
        string code, bool sperrt, params string[] werte)
        => new()
        {
            Code = code,
            Schwere = sperrt
                ? BribeRio.SharedModels.Hinweise.HinweisSchwere.Kritisch
                : BribeRio.SharedModels.Hinweise.HinweisSchwere.Info,
            SperrtSpeichern = sperrt,
            Quelle = Quelle,
            Vergleich = Werte(werte),
        };

    /// <summary>
    /// Shared by Sperre, Zurueckgehalten and Info: the document id is formatted with the invariant
    /// culture and used for both the record and the jump target, and a null display text becomes
    /// empty.
    /// </summary>
    private static BribeRio.SharedModels.Hinweise.Pruefhinweis Baue(
        string code,
        BribeRio.SharedModels.Hinweise.HinweisSchwere schwere,
        bool sperrt, int belegId, string anzeige, string? feld, string[] werte)
    {
        string id = belegId.ToString(CultureInfo.InvariantCulture);
        return new BribeRio.SharedModels.Hinweise.Pruefhinweis
        {
            Code = code,
            Schwere = schwere,
            SperrtSpeichern = sperrt,
            Quelle = Quelle,
            Datensatz = new("eingangsbeleg", id, anzeige ?? ""),
            Ziel = new("eingangsbeleg", id) { Feld = feld },
            Vergleich = Werte(werte),
        };
    }

    /// <summary>
    /// Values are keyed by their position: werte ["A", null] yields ("0", "A") and ("1", ""). A
    /// null or empty array yields an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<BribeRio.SharedModels.Hinweise.HinweisVergleichswert> Werte(
        string[]? werte)
    {
        if (werte == null || werte.Length == 0)
        {
            return Array.Empty<BribeRio.SharedModels.Hinweise.HinweisVergleichswert>();
        }
        var result = new BribeRio.SharedModels.Hinweise.HinweisVergleichswert[werte.Length];
        for (int i = 0; i < werte.Length; i++)
        {
            result[i] = new(i.ToString(CultureInfo.InvariantCulture), werte[i] ?? "");
        }
        return result;
    }
}
