/*
 * Seventeen string constants used as reason texts. Because C# const values are copied into the
 * calling assemblies at compile time, changing a text here affects other assemblies only after
 * they are rebuilt. Code that compares reasons should reference these members rather than repeat
 * the literals.
 */
namespace BribeRio.Database.Regalfoto
{
    public static class RegalfotoSpeicherGruende
    {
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
        public const string SchluesselFehlt = "Schluessel fehlt";
        public const string SchluesselDoppelt = "Schluessel doppelt";
        public const string NameFehlt = "Name fehlt";
        public const string MarkierungOhneEindeutigesZiel = "Markierung ohne eindeutiges Ziel";
        public const string SchluesselUnbekannt = "Schluessel unbekannt";
        public const string KoordinatenUngueltig = "Koordinaten ungueltig";
        public const string LagerortUnbekannt = "Lagerort unbekannt";
    }
}
