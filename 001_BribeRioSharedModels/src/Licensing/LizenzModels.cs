/*
 * Defines the license status shown on the user interface and the functions that a license package
 * can unlock.
 */
namespace BribeRio.SharedModels.Licensing;

/// <summary>Welcher Lizenzstatus auf der Oberfläche angezeigt wird.</summary>
public enum LizenzAnzeigeStatus
{
    /// <summary>
    /// WirdGeprueft is member 0 and therefore the value of any status field that was never set.
    /// </summary>
    WirdGeprueft,
    KeinSchluessel,
    Gueltig,
    Abgelaufen,
    Widerrufen,
    NichtEingeloest,
    Unbekannt,
    NichtGeprueft,
}

/// <summary>Eine Funktion, die ein Lizenzpaket freischalten kann.</summary>
public enum PaketFunktion
{
    /// <summary>
    /// Kunden is member 0 and the default. Inserting a member anywhere but at the end shifts the
    /// number of every later member, which matters wherever these values are stored as numbers.
    /// </summary>
    Kunden,
    Lieferanten,
    Artikel,
    Angebote,
    Auftraege,
    Lieferscheine,
    Rechnungen,
    Korrekturen,
    Mahnungen,
    ERechnung,
    ERechnungsEingang,
    Dokumente,
    Zahlungen,
    Zahlungserinnerungen,
    Export,
    Firmenlogo,
    Belegversand,
    Datensicherung,
    Lager,
    Inventur,
    Einkauf,
    Versand,
    Ebay,
    KiAutomatisierung,
    Personal,
    Maschinen,
    WebsiteVerwaltung,
    Vollbuchhaltung,
    Schnittstelle,
}
