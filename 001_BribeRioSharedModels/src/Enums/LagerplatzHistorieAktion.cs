/*
 * Action kinds for a storage location's history, covering its lifecycle, QR codes, stock bookings
 * and stocktaking steps. No member has an explicit value, so they run from 0 to 34 in declaration
 * order. Related actions are not contiguous: stocktaking entries sit at 16 to 19 and again at 26
 * to 34.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerplatzHistorieAktion
{
    [Description("Lagerplatz angelegt")]
    Angelegt,

    [Description("Lagerplatz bearbeitet")]
    Bearbeitet,

    [Description("Lagerplatz umbenannt")]
    Umbenannt,

    [Description("Lagerplatz gesperrt")]
    Gesperrt,

    [Description("Lagerplatz entsperrt")]
    Entsperrt,

    [Description("Lagerplatz archiviert")]
    Archiviert,

    [Description("Lagerplatz aktiviert")]
    Aktiviert,

    /// <summary>
    /// QR code actions occupy values 7 to 11.
    /// </summary>
    [Description("QR-Code generiert")]
    QrGeneriert,

    [Description("QR-Code gedruckt")]
    QrGedruckt,

    [Description("QR-Code zugeordnet")]
    QrZugeordnet,

    [Description("QR-Code ersetzt")]
    QrErsetzt,

    [Description("QR-Code deaktiviert")]
    QrDeaktiviert,

    /// <summary>
    /// Single article bookings are 12 to 14; the batch variants come later, as SammelEinbuchung 22
    /// and SammelUmbuchung 23.
    /// </summary>
    [Description("Artikel eingebucht")]
    ArtikelEingebucht,

    [Description("Artikel ausgebucht")]
    ArtikelAusgebucht,

    [Description("Artikel umgebucht")]
    ArtikelUmgebucht,

    [Description("Bestand korrigiert")]
    BestandKorrigiert,

    /// <summary>
    /// Stocktaking start, close, cancel and release for review are values 16 to 19.
    /// </summary>
    [Description("Inventur gestartet")]
    InventurGestartet,

    [Description("Inventur abgeschlossen")]
    InventurAbgeschlossen,

    [Description("Inventur storniert")]
    InventurStorniert,

    [Description("Inventur zur Prüfung freigegeben")]
    InventurZurPruefung,

    [Description("Lagerplatz reserviert")]
    Reserviert,

    [Description("Lagerplatz in Prüfung")]
    InPruefung,

    [Description("Sammeleinbuchung")]
    SammelEinbuchung,

    [Description("Sammelumbuchung")]
    SammelUmbuchung,

    [Description("Bestand bestätigt (stimmt)")]
    BestandBestaetigt,

    [Description("Lagerplatz gelöscht")]
    Geloescht,

    [Description("Inventurposition gezählt")]
    InventurPositionGezaehlt,

    [Description("Inventurposition zur Nachzählung markiert")]
    InventurNachzaehlungAngefordert,

    [Description("Inventurposition nachgezählt")]
    InventurNachgezaehlt,

    [Description("Inventur geprüft und freigegeben")]
    InventurGeprueft,

    [Description("Inventur zur Nachbearbeitung zurückgegeben")]
    InventurZurueckgewiesen,

    [Description("Inventurdifferenz gebucht")]
    InventurDifferenzGebucht,

    [Description("Inventurabschluss fehlgeschlagen")]
    InventurAbschlussFehlgeschlagen,

    [Description("Unerwarteten Artikel aufgenommen")]
    InventurArtikelAufgenommen,
    /// <summary>
    /// Last member, value 34; a member added below it takes 35 without shifting any others.
    /// </summary>
    InventurAbweichungsgrundErfasst,
}
