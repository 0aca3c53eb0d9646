/*
 * eBay listing enums: deal rating, how the listing's identity was established, photo status,
 * product visibility, activity level and alert kind. Values are implicit from 0 in declaration
 * order, so inserting a member shifts every later value.
 */
namespace BribeRio.SharedModels.Ebay;

public enum EbayDealEinstufung
{
    Unsicher,
    Unattraktiv,
    Neutral,
    Beobachten,
    Interessant,
    SehrInteressant,
}

/// <summary>Wie genau der Listing-Bezug identifiziert ist.</summary>
public enum EbayIdentitaetsQuelle
{
    Keine,
    Titel,
    Modell,
    Artikelnummer,
    MarkeMpn,
    Gtin,
    Epid,
}

/// <summary>Produktbild-Klassifikation sowie Gut/Mäßig/Schlecht.</summary>
public enum EbayFotoStatus
{
    NichtGeprueft,
    NichtZugaenglich,
    Musterbild,
    Gut,
    Maessig,
    Schlecht,
}

public enum ProduktEbaySichtbarkeit { Live, Beendet, Veraltet, NichtAufEbay }

public enum EbayAktivitaetsStufe { Unbekannt, Niedrig, Mittel, Hoch }

public enum EbayAlertTyp { TopDeal, PreisGefallen, Hinweis }
