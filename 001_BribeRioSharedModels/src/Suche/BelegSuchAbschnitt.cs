namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Abschnitt des Suchtexts. Der Wert ist zugleich das Merkzeichen des Abschnitts und liegt
/// zwischen <see cref="BelegSuchText.ErsteMarke"/> und <see cref="BelegSuchText.LetzteMarke"/>
/// (15 Abschnitte). Bestellung, Rechnung und BestellungNummern sind andere Namen für
/// Einkauf, Uebrige und UebrigeNummern.
/// </summary>
public enum BelegSuchAbschnitt
{
    Vorgang = BelegSuchText.ErsteMarke,
    Artikel,
    Texte,
    Belegart,
    Status,
    Uebrige,
    Kunde,
    Einkauf,
    Zahlung,
    VerknuepfteRechnungen,
    VorgangNummern,
    ArtikelNummern,
    UebrigeNummern,
    KundeNummern,
    VerknuepfteRechnungenNummern,

    Bestellung = Einkauf,
    Rechnung = Uebrige,
    BestellungNummern = UebrigeNummern
}
