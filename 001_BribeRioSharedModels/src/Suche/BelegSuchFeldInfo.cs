namespace BribeRio.SharedModels.Suche
{
    /// <summary>
    /// Maps search fields to areas and display properties. The area ranges depend on the
    /// declaration order of BelegSuchFeld.
    /// </summary>
    public static class BelegSuchFeldInfo
    {
        /// <summary>Der Schlüssel für die eigene Sprache, aus dem Code abgeleitet.</summary>
        public static string Schluessel(BelegSuchFeld feld) => "InvoiceList.Search.Field." + feld.ToString();

        /// <summary>
        /// The key is built from the enum name, so renaming a BelegFundBereich member changes its
        /// lookup key.
        /// </summary>
        public static string Schluessel(BelegFundBereich bereich) => "InvoiceList.Search.Area." + bereich.ToString();

        /// <summary>Maske des Bereichs: die Spalte, unter der er steht.</summary>
        public static BelegFundBereiche AlsMaske(BelegFundBereich bereich) => (BelegFundBereiche)(1 << (int)bereich);

        /// <summary>
        /// The ranges follow the member order of BelegSuchFeld, so moving or inserting a member can
        /// shift it into another area. Delivery address takes everything strictly between
        /// KundeFreitext and PosArtikelNummer. A field in no range, including one appended
        /// later, falls to BetragDatum.
        /// </summary>
        public static BelegFundBereich Bereich(BelegSuchFeld feld) => feld switch
        {
            var f when f >= BelegSuchFeld.Nummer && f <= BelegSuchFeld.Preisrahmen => BelegFundBereich.Beleg,
            var f when f >= BelegSuchFeld.KundeName && f <= BelegSuchFeld.KundeFreitext => BelegFundBereich.Kunde,
            var f when f > BelegSuchFeld.KundeFreitext && f < BelegSuchFeld.PosArtikelNummer => BelegFundBereich.Lieferadresse,
            var f when f >= BelegSuchFeld.PosArtikelNummer && f <= BelegSuchFeld.PosKennung => BelegFundBereich.Position,
            var f when f >= BelegSuchFeld.Bemerkung && f <= BelegSuchFeld.SchreibenText => BelegFundBereich.Text,
            var f when f == BelegSuchFeld.Sendungsnummer || f == BelegSuchFeld.Versanddienst => BelegFundBereich.Versand,
            BelegSuchFeld.VerknuepfterBeleg => BelegFundBereich.Verknuepfung,
            _ => BelegFundBereich.BetragDatum
        };

        /// <summary>Das Feld ist eine Nummer.</summary>
        public static bool IstNummer(BelegSuchFeld feld) => feld switch
        {
            BelegSuchFeld.Nummer or BelegSuchFeld.NummerGedruckt or BelegSuchFeld.Bestellnummer
                or BelegSuchFeld.ExterneNummer or BelegSuchFeld.ProjektNummer or BelegSuchFeld.EbayBestellung
                or BelegSuchFeld.EingangsbelegNummer or BelegSuchFeld.UstIdBeleg or BelegSuchFeld.KundenNummer
                or BelegSuchFeld.KundeTelefon or BelegSuchFeld.KundeUstId or BelegSuchFeld.KundeSteuernummer
                or BelegSuchFeld.KundeInterneNummer or BelegSuchFeld.PosArtikelNummer or BelegSuchFeld.PosHerstellerNummer
                or BelegSuchFeld.PosSeriennummer or BelegSuchFeld.PosBestellnummer or BelegSuchFeld.PosExterneNummer
                or BelegSuchFeld.Sendungsnummer or BelegSuchFeld.VerknuepfterBeleg => true,
            _ => false
        };

        /// <summary>Das Feld steht in einer eigenen Rasterspalte und wird davon gezeigt.</summary>
        public static bool ImRaster(BelegSuchFeld feld) => feld switch
        {
            BelegSuchFeld.Nummer or BelegSuchFeld.Belegart or BelegSuchFeld.Status
                or BelegSuchFeld.KundeName or BelegSuchFeld.Betrag or BelegSuchFeld.Datum => true,
            _ => false
        };

        /// <summary>
        /// Follows the ranges in Bereich and changes with them.
        /// </summary>
        public static bool IstPosition(BelegSuchFeld feld) => Bereich(feld) == BelegFundBereich.Position;
    }
}
