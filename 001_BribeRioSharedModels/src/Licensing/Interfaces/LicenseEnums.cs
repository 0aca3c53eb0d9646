namespace BribeRio.SharedModels.Licensing.Interfaces
{
    /// <summary>
    /// Ergebnis einer Lizenzprüfung.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>Server-bestätigt gültig in aktueller Runde.</summary>
        Licensed,
        /// <summary>Server nicht erreichbar — aus lokalem Cache bestätigt.</summary>
        LicensedOffline,
        /// <summary>Dieses Gerät ist zu dieser Lizenz noch nicht registriert.</summary>
        DeviceNotRegistered,
        /// <summary>Lizenz abgelaufen.</summary>
        Expired,
        /// <summary>Lizenz vom Server aktiv widerrufen.</summary>
        Revoked,
        /// <summary>Geräteplätze in diesem Paket überschritten.</summary>
        SeatLimitExceeded,
        /// <summary>Kein Schlüssel vorhanden oder Prüfung endgültig fehlgeschlagen.</summary>
        Unlicensed,
        /// <summary>Zeitlich begrenztes Fenster ist abgelaufen.</summary>
        GracePeriodExpired,
    }
}

namespace BribeRio.SharedModels.Licensing
{
    /// <summary>
    /// Anzeige-Zustand der Lizenz.
    /// </summary>
    public enum LizenzAnzeigeStatus
    {
        /// <summary>
        /// The default value 0 is WirdGeprueft, so a new display state reads as a check in
        /// progress; NichtGeprueft is a separate state with value 7.
        /// </summary>
        WirdGeprueft = 0,
        KeinSchluessel = 1,
        Gueltig = 2,
        Abgelaufen = 3,
        Widerrufen = 4,
        NichtEingeloest = 5,
        Unbekannt = 6,
        NichtGeprueft = 7,
    }

    /// <summary>
    /// Paketfunktionen als Feature-Flags.
    /// <b>Die numerischen Werte dürfen sich nicht ändern</b>, da sie gespeichert und serverseitig referenziert werden.
    /// </summary>
    public enum PaketFunktion
    {
        /// <summary>
        /// Values run from 0 to 27 without gaps. A new function takes the next free number, 28, and
        /// the blank-line groups are only visual. The numbers never depend on where a member sits
        /// in the source.
        /// </summary>
        Kunden = 0,
        Lieferanten = 1,
        Artikel = 2,

        Angebote = 3,
        Auftraege = 4,
        Lieferscheine = 5,
        Rechnungen = 6,

        Korrekturen = 7,
        Mahnungen = 8,
        ERechnung = 9,
        ERechnungsEingang = 10,

        Dokumente = 11,
        Zahlungen = 12,
        Zahlungserinnerungen = 13,
        Export = 14,
        Firmenlogo = 15,
        Belegversand = 16,
        Datensicherung = 17,

        Lager = 18,
        Inventur = 19,
        Einkauf = 20,
        Versand = 21,
        Ebay = 22,
        KiAutomatisierung = 23,
        Personal = 24,
        Maschinen = 25,
        WebsiteVerwaltung = 26,
        Vollbuchhaltung = 27
    }
}
