namespace BribeRio.Database
{
    /// <summary>
    /// Spalten der Einkaufstabellen aus Migration 367, die Anlegen und Aendern nie aus dem
    /// Modell schreiben: die Marke „nicht ins Lager“ hat ihren eigenen Weg
    /// (SetzeOhneLagerbuchungAsync), die Version fuehrt die Datenbank.
    /// </summary>
    public static class EinkaufSpalten367
    {
        public static readonly string[] KopfNieUeberVorgang =
            { "version", "ohne_lagerbuchung_am", "ohne_lagerbuchung_von" };

        public static readonly string[] Kopf = KopfNieUeberVorgang;

        /// <summary>Die Positionen haben keine solche Spalte.</summary>
        public static readonly string[] PositionNieUeberVorgang = System.Array.Empty<string>();

        public static readonly string[] Position = PositionNieUeberVorgang;
    }
}
