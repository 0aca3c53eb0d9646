/*
 * Event kinds for a repair's time log: values 0 to 3 start, pause, resume and end the clock, and
 * the rest record Laufkarte actions, scrap bookings and item arrival.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ReparaturZeitEreignisTyp
{
    [Description("Gestartet")]
    Gestartet = 0,

    [Description("Pausiert")]
    Pausiert = 1,

    [Description("Fortgesetzt")]
    Fortgesetzt = 2,

    [Description("Beendet")]
    Beendet = 3,

    /// <summary>
    /// From LaufkarteErstellt (4) onward the events concern the Laufkarte rather than the running
    /// clock.
    /// </summary>
    [Description("Laufkarte erstellt")]
    LaufkarteErstellt = 4,

    [Description("Laufkarte gedruckt")]
    LaufkarteGedruckt = 5,

    [Description("Laufkarte geöffnet (Vorschau)")]
    LaufkarteGeoeffnet = 6,

    [Description("Laufkarte deaktiviert")]
    LaufkarteDeaktiviert = 7,

    [Description("Laufkarte reaktiviert")]
    LaufkarteReaktiviert = 8,

    [Description("Ausschuss gebucht")]
    AusschussGebucht = 9,

    [Description("Folgelaufkarte erstellt")]
    FolgelaufkarteErstellt = 10,

    [Description("Artikel eingetroffen")]
    ArtikelEingetroffen = 11,
}
