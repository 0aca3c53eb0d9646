using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Maschinenlesbarer Stornogrund - fuer spaetere Auswertung, unabhaengig
/// vom freien Storno-Notiztext.
/// Werte sind FEST vergeben — nie umsortieren, entfernen oder
/// umbenennen; nur Anhaengen!
/// </summary>
public enum AuftragStornoGrund
{
    /// <summary>
    /// Zero is a real reason, so a grounds value left unset reads as the customer having withdrawn
    /// the order.
    /// </summary>
    [Description("Kunde hat Auftrag zurückgezogen")]
    KundeZurueckgezogen = 0,

    [Description("Lieferung nicht möglich")]
    LieferungNichtMoeglich = 1,

    [Description("Artikel nicht verfügbar")]
    ArtikelNichtVerfuegbar = 2,

    [Description("Preis nicht akzeptiert")]
    PreisNichtAkzeptiert = 3,

    /// <summary>
    /// Sonstiges is 7, not at the end, because values appended later go after it.
    /// </summary>
    [Description("Doppelt erfasst")]
    DoppeltErfasst = 4,

    [Description("Termin nicht haltbar")]
    TerminNichtHaltbar = 5,

    [Description("Bonität / Zahlungsausfallrisiko")]
    Bonitaet = 6,

    [Description("Sonstiges")]
    Sonstiges = 7,
}
