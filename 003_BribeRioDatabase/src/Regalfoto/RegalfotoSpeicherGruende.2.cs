/*
 * Fixed reason texts for rejecting a shelf photo on save, kept as string constants so callers and
 * checks compare against one spelling.
 */
namespace BribeRio.Database.Regalfoto;

/// <summary>
/// Feste Regalfoto-Ablehnungsgründe beim Speichern.
/// </summary>
public static class RegalfotoSpeicherGruende
{
    /// <summary>
    /// As const fields, these values are copied into referencing assemblies at compile time, so
    /// changing a text needs those assemblies rebuilt.
    /// </summary>
    public const string MigrationFehlt = "Migration fehlt";
    public const string AuftragFehlt = "Auftrag fehlt";
    public const string VorgangIdFehlt = "VorgangId fehlt";
    public const string FotoIdUngueltig = "FotoId ungueltig";
    public const string TextZuLang = "Text zu lang";
    public const string BildFehlt = "Bild fehlt";
    public const string BildLeer = "Bild leer";
    public const string BildmasseUngueltig = "Bildmasse ungueltig";
    public const string PruefsummePasstNicht = "Pruefsumme passt nicht";
    public const string VorschauOhneBild = "Vorschau ohne Bild";
    /// <summary>
    /// The texts stay ASCII and write ue in place of an umlaut.
    /// </summary>
    public const string SchluesselFehlt = "Schluessel fehlt";
    public const string SchluesselDoppelt = "Schluessel doppelt";
    public const string NameFehlt = "Name fehlt";
    public const string MarkierungOhneEindeutigesZiel = "Markierung ohne eindeutiges Ziel";
    public const string SchluesselUnbekannt = "Schluessel unbekannt";
    public const string KoordinatenUngueltig = "Koordinaten ungueltig";
    public const string LagerortUnbekannt = "Lagerort unbekannt";
}
