namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Einordnung der Suchfelder: die Schlüssel der Feld- und Bereichsbezeichnungen, die Bereiche und
/// die Einordnung als Nummer, Rasterfeld und Position.
/// </summary>
public static class BelegSuchFeldInfo
{
    /// <summary>Der Schlüssel der Feldbezeichnung: "InvoiceList.Search.Field.Datum" und so weiter.</summary>
    public static string Schluessel(BelegSuchFeld feld) => "InvoiceList.Search.Field." + feld;

    /// <summary>Der Schlüssel der Bereichsbezeichnung: "InvoiceList.Search.Area.Kunde" und so weiter.</summary>
    public static string Schluessel(BelegFundBereich bereich) => "InvoiceList.Search.Area." + bereich;

    /// <summary>Die Maske eines Bereichs: 1 &lt;&lt; bereich (ein Bit je Bereich).</summary>
    public static BelegFundBereiche AlsMaske(BelegFundBereich bereich) => (BelegFundBereiche)(1 << (int)bereich);

    /// <summary>Der Bereich eines Feldes.</summary>
    public static BelegFundBereich Bereich(BelegSuchFeld feld) => feld switch
    {
        BelegSuchFeld.Nummer => BelegFundBereich.Beleg,
        BelegSuchFeld.NummerGedruckt => BelegFundBereich.Beleg,
        BelegSuchFeld.Bestellnummer => BelegFundBereich.Beleg,
        BelegSuchFeld.ExterneNummer => BelegFundBereich.Beleg,
        BelegSuchFeld.ProjektNummer => BelegFundBereich.Beleg,
        BelegSuchFeld.EbayBestellung => BelegFundBereich.Beleg,
        BelegSuchFeld.EingangsbelegNummer => BelegFundBereich.Beleg,
        BelegSuchFeld.UstIdBeleg => BelegFundBereich.Beleg,
        BelegSuchFeld.KundenNummer => BelegFundBereich.Kunde,
        BelegSuchFeld.KundeName => BelegFundBereich.Kunde,
        BelegSuchFeld.KundeTelefon => BelegFundBereich.Kunde,
        BelegSuchFeld.KundeUstId => BelegFundBereich.Kunde,
        BelegSuchFeld.KundeSteuernummer => BelegFundBereich.Kunde,
        BelegSuchFeld.KundeInterneNummer => BelegFundBereich.Kunde,
        BelegSuchFeld.AdresseSachbearbeiter => BelegFundBereich.Lieferadresse,
        BelegSuchFeld.AdresseSachbearbeiterTelefon => BelegFundBereich.Lieferadresse,
        BelegSuchFeld.AdresseSachbearbeiterEmail => BelegFundBereich.Lieferadresse,
        BelegSuchFeld.PosArtikelNummer => BelegFundBereich.Position,
        BelegSuchFeld.PosHerstellerNummer => BelegFundBereich.Position,
        BelegSuchFeld.PosSeriennummer => BelegFundBereich.Position,
        BelegSuchFeld.PosBestellnummer => BelegFundBereich.Position,
        BelegSuchFeld.PosExterneNummer => BelegFundBereich.Position,
        BelegSuchFeld.PosPositionstext => BelegFundBereich.Position,
        BelegSuchFeld.PosZusatztext => BelegFundBereich.Position,
        BelegSuchFeld.EinleitungsKopftext => BelegFundBereich.Text,
        BelegSuchFeld.AbschlussKopftext => BelegFundBereich.Text,
        BelegSuchFeld.LieferscheinText => BelegFundBereich.Text,
        BelegSuchFeld.DeckblattText => BelegFundBereich.Text,
        BelegSuchFeld.Liefertext => BelegFundBereich.Text,
        BelegSuchFeld.Artikeltext => BelegFundBereich.Text,
        BelegSuchFeld.Grundlage => BelegFundBereich.Text,
        BelegSuchFeld.Gutschrift => BelegFundBereich.Text,
        BelegSuchFeld.Notiz => BelegFundBereich.Text,
        BelegSuchFeld.Versandadresse => BelegFundBereich.Versand,
        BelegSuchFeld.Sendungsnummer => BelegFundBereich.Versand,
        BelegSuchFeld.AngelegtDurch => BelegFundBereich.Versand,
        BelegSuchFeld.VerknuepfterBeleg => BelegFundBereich.Verknuepfung,
        _ => BelegFundBereich.BetragDatum,
    };

    /// <summary>
    /// Ist das Feld eine Nummer?
    /// </summary>
    public static bool IstNummer(BelegSuchFeld feld) => feld switch
    {
        BelegSuchFeld.Nummer => true,
        BelegSuchFeld.NummerGedruckt => true,
        BelegSuchFeld.Bestellnummer => true,
        BelegSuchFeld.ExterneNummer => true,
        BelegSuchFeld.ProjektNummer => true,
        BelegSuchFeld.EbayBestellung => true,
        BelegSuchFeld.EingangsbelegNummer => true,
        BelegSuchFeld.UstIdBeleg => true,
        BelegSuchFeld.KundenNummer => true,
        BelegSuchFeld.KundeTelefon => true,
        BelegSuchFeld.KundeUstId => true,
        BelegSuchFeld.KundeSteuernummer => true,
        BelegSuchFeld.KundeInterneNummer => true,
        BelegSuchFeld.PosArtikelNummer => true,
        BelegSuchFeld.PosHerstellerNummer => true,
        BelegSuchFeld.PosSeriennummer => true,
        BelegSuchFeld.PosBestellnummer => true,
        BelegSuchFeld.PosExterneNummer => true,
        BelegSuchFeld.Sendungsnummer => true,
        BelegSuchFeld.VerknuepfterBeleg => true,
        _ => false,
    };

    /// <summary>
    /// Ist ein Treffer im Feld schon durch die Rastertreffer erklärt:
    /// die Nummer, die Belegart, der Status, der Name, Betrag und Datum sind Spalten.
    /// </summary>
    public static bool ImRaster(BelegSuchFeld feld) => feld switch
    {
        BelegSuchFeld.Nummer => true, // die Rechnungsnummer ist als Spalte beantwortet
        BelegSuchFeld.Belegart => true,
        BelegSuchFeld.Status => true,
        BelegSuchFeld.KundeName => true,
        BelegSuchFeld.Betrag => true,
        BelegSuchFeld.Datum => true,
        _ => false,
    };

    /// <summary>
    /// Gehört das Feld zu einer Position?
    /// </summary>
    public static bool IstPosition(BelegSuchFeld feld) => Bereich(feld) == BelegFundBereich.Position;
}
