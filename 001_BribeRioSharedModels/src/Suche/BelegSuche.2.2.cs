/*
 * Document search areas, defined once as single values and once as a bit set, plus the closed list
 * of searchable fields. BelegFundBereich numbers the areas 0–7, and BelegFundBereiche gives area n
 * the flag 1 << n; Text, for example, is 4 in one and 16 in the other, so converting between them
 * needs a shift rather than a cast.
 */
namespace BribeRio.SharedModels.Suche
{
    /// <summary>Suchbereiche für den Normalfall. Die Werte sind stabil; sie dürfen nur ergänzt werden.</summary>
    public enum BelegFundBereich
    {
        Beleg = 0,
        Kunde = 1,
        Position = 2,
        Lieferadresse = 3,
        Text = 4,
        Versand = 5,
        Verknuepfung = 6,
        BetragDatum = 7
    }

    /// <summary>
    /// Suchbereiche als Bitmenge. Sie sind einzeln abschaltbar und in Kombination wählbar.
    /// </summary>
    [System.Flags]
    public enum BelegFundBereiche
    {
        /// <summary>
        /// Keine is the empty set. Test membership with a bitwise AND or HasFlag, since a
        /// combination such as Beleg | Kunde (3) equals no single member.
        /// </summary>
        Keine = 0,
        Beleg = 1,
        Kunde = 2,
        Position = 4,
        Lieferadresse = 8,
        Text = 16,
        Versand = 32,
        Verknuepfung = 64,
        BetragDatum = 128,
        /// <summary>
        /// Alle is the OR of all eight flags, 255; a new flag is not part of Alle unless it is
        /// added to this expression.
        /// </summary>
        Alle = Beleg | Kunde | Position | Lieferadresse | Text | Versand | Verknuepfung | BetragDatum
    }

    /// <summary>Freigegebene Suchfelder. Andere Felder gibt es in dieser Quelle nicht.</summary>
    public enum BelegSuchFeld
    {
        /// <summary>
        /// Only Nummer has an explicit value; the rest count up in declaration order, so KundeName,
        /// for example, is 21, and inserting or reordering members shifts every later field.
        /// </summary>
        Nummer = 0,
        NummerGedruckt,
        Belegart,
        Status,
        Titel,
        Bestellnummer,
        ExterneNummer,
        ProjektNummer,
        Herkunft,
        EbayBestellung,
        Zahlungsart,
        Zahlungsfrist,
        ErstelltVon,
        EingangsbelegNummer,

        Endkunde,
        Lieferant,
        FirmenZusatz,
        UstIdBeleg,
        Stornogrund,
        Verlustgrund,
        Preisrahmen,

        KundeName,
        KundeStammName,
        KundenNummer,
        KundeFirma,
        KundeAnsprechpartner,
        KundeStrasse,
        KundeOrt,
        KundeLand,
        KundeEmail,
        KundeTelefon,
        KundeUstId,
        KundeSteuernummer,
        KundeGruppe,
        KundeInterneNummer,
        KundeBenutzername,
        KundeTags,
        KundeFreitext,

        LieferName,
        LieferStrasse,
        LieferOrt,
        LieferLand,

        PosArtikelNummer,
        PosBezeichnung,
        PosBeschreibung,
        PosHersteller,
        PosHerstellerNummer,
        PosSeriennummer,
        PosBestellnummer,
        PosExterneNummer,
        PosVariante,
        PosKennung,

        Bemerkung,
        Kundeninfo,
        Einleitungstext,
        Schlusstext,
        SchreibenBetreff,
        SchreibenText,

        Sendungsnummer,
        Versanddienst,
        VerknuepfterBeleg,

        Betrag,
        Netto,
        Umsatzsteuer,
        Bezahlt,
        Offen,
        Guthaben,
        Rabatt,
        Versandkosten,
        Mahnstufe,
        Datum,
        Faelligkeit,
        ErstelltAm,
        Leistungsdatum,
        Lieferdatum,
        Zahlungsdatum,
        GueltigBis
    }
}
