/*
 * Holds the shared rules for custom fields as constants: the module keys, upper limits on counts
 * and lengths, and the string codes for proposal states, list kinds, outcomes and value-row
 * states. The only non-constant member is the read-only Module set. It is built from the four
 * module constants with ordinal comparison, so a key matches only with exact case, for example
 * "Kunden" but not "kunden". The codes are lowercase words, and codes of several words are joined
 * with underscores.
 */
namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Die geteilten Regeln zu den eigenen Feldern: welche Module es
/// gibt, wie ein Vorschlag aussieht und in welchem Stand einer
/// steht.
/// </summary>
public static class EigeneFelderKi
{
    // ===================================================================
    // Die Module
    // ===================================================================

    /// <summary>
    ///   Welche Module eigene Felder haben.
    /// </summary>
    public static IReadOnlySet<string> Module { get; } = new HashSet<string>(new[]
    {
        ModulKunden,
        ModulProdukte,
        ModulLieferanten,
        ModulDokumente,
    }, StringComparer.Ordinal);

    /// <summary>
    /// Module above can use these keys before they are declared because constants are fixed at
    /// compile time.
    /// </summary>
    public const string ModulKunden = "Kunden";
    public const string ModulProdukte = "Produkte";
    public const string ModulLieferanten = "Lieferanten";
    public const string ModulDokumente = "Dokumente";

    // ===================================================================
    // Die Obergrenzen
    // ===================================================================

    /// <summary>
    ///   Höchstens so viele neue Felder auf einmal.
    /// </summary>
    public const int HoechstNeu = 20;

    /// <summary>
    /// Caps on changes and deletions; deletions allow only half as many as new fields or changes.
    /// </summary>
    public const int HoechstAenderungen = 20;
    public const int HoechstLoeschen = 10;
    public const int HoechstName = 80;
    /// <summary>
    /// The width default of 120 lies inside the range of 40 to 600.
    /// </summary>
    public const int BreiteMin = 40;
    public const int BreiteMax = 600;
    public const int BreiteVorgabe = 120;

    public const int HoechstWarum = 300;

    /// <summary>
    /// Limits on the reason, examples, articles read, values and source.
    /// </summary>
    public const int HoechstAnlass = 500;
    public const int HoechstBeispiele = 5;
    public const int HoechstBeispiel = 60;
    public const int HoechstArtikelLesen = 200;
    public const int HoechstWerte = 1000;
    public const int HoechstWert = 500;
    public const int HoechstQuelle = 300;

    public const int HoechstText = 2000;

    // ===================================================================
    // Der Vorschlag in der Antwort
    // ===================================================================

    public const string StandOffen = "offen";
    /// <summary>
    /// The states a proposal in the response can take.
    /// </summary>
    public const string StandNichts = "nichts_zu_tun";
    public const string StandGespeichert = "gespeichert";
    public const string StandUebernommen = "uebernommen";
    public const string StandVerworfen = "verworfen";

    /// <summary>
    /// The two kinds of proposal, one for fields and one for values.
    /// </summary>
    public const string VorschlagFelder = "felder";

    public const string VorschlagWerte = "werte";

    // ===================================================================
    // Arten, Ursachen und Spuren einer Liste
    // ===================================================================

    public const string ArtNeu = "neu";
    /// <summary>
    /// The four kinds of entry in a list.
    /// </summary>
    public const string ArtAenderung = "aenderung";
    public const string ArtLoeschen = "loeschen";
    public const string ArtReihenfolge = "reihenfolge";

    /// <summary>
    /// Outcome codes for each entry of a list.
    /// </summary>
    public const string Vorgeschlagen = "vorgeschlagen";
    public const string Uebersprungen = "uebersprungen";
    public const string NichtGefunden = "nicht_gefunden";
    public const string NameDoppelt = "name_doppelt";
    public const string Unveraendert = "unveraendert";
    public const string NichtLoeschbar = "nicht_loeschbar";
    public const string Verschoben = "verschoben";
    public const string Angelegt = "angelegt";
    public const string Geaendert = "geaendert";
    public const string Geloescht = "geloescht";
    public const string Entfernt = "entfernt";
    public const string NichtGeloescht = "nicht_geloescht";

    // ===================================================================
    // Eine Zeile beim Wertevorschlag
    // ===================================================================

    public const string WertBereit = "bereit";

    /// <summary>
    /// Codes for a row of a value proposal before it is applied.
    /// </summary>
    public const string WertUeberschreibt = "ueberschreibt";

    public const string WertHatWert = "hat_wert";

    /// <summary>
    /// Has the same string as Unveraendert, so the two codes compare equal.
    /// </summary>
    public const string WertUnveraendert = "unveraendert";
    public const string WertUngueltig = "ungueltig";
    public const string WertArtikelFehlt = "artikel_fehlt";
    public const string WertFeldFehlt = "feld_fehlt";

    public const string WertDoppelt = "doppelt";

    /// <summary>
    /// Codes for a row after it is applied; this first one has the same string as StandUebernommen.
    /// </summary>
    public const string WertUebernommen = "uebernommen";
    public const string WertNichtAusgewaehlt = "nicht_ausgewaehlt";
    public const string WertInzwischenGeaendert = "inzwischen_geaendert";
    public const string WertFehler = "fehler";
}
