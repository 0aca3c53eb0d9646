using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Reklamation
/// </summary>
public enum ReklamationStatus
{
    /// <summary>Entwurf</summary>
    [Description("Entwurf")]
    Entwurf = 0,

    /// <summary>Gemeldet</summary>
    [Description("Gemeldet")]
    Gemeldet = 1,

    /// <summary>Informationen fehlen</summary>
    [Description("Informationen fehlen")]
    InformationenFehlen = 2,

    /// <summary>In Prüfung</summary>
    [Description("In Prüfung")]
    InPruefung = 3,

    /// <summary>Rücksendung erwartet</summary>
    [Description("Rücksendung erwartet")]
    RuecksendungErwartet = 4,

    /// <summary>Ware eingegangen</summary>
    [Description("Ware eingegangen")]
    WareEingegangen = 5,

    /// <summary>Technische Prüfung</summary>
    [Description("Technische Prüfung")]
    TechnischePruefung = 6,

    /// <summary>Entscheidung offen</summary>
    [Description("Entscheidung offen")]
    EntscheidungOffen = 7,

    /// <summary>Anerkannt</summary>
    [Description("Anerkannt")]
    Anerkannt = 8,

    /// <summary>Teilweise anerkannt</summary>
    [Description("Teilweise anerkannt")]
    TeilweiseAnerkannt = 9,

    /// <summary>Abgelehnt</summary>
    [Description("Abgelehnt")]
    Abgelehnt = 10,

    /// <summary>Lösung in Bearbeitung</summary>
    [Description("Lösung in Bearbeitung")]
    LoesungInBearbeitung = 11,

    /// <summary>Warten auf Kunde</summary>
    [Description("Warten auf Kunde")]
    WartenAufKunde = 12,

    /// <summary>Warten auf Lieferant</summary>
    [Description("Warten auf Lieferant")]
    WartenAufLieferant = 13,

    /// <summary>Warten auf Frachtführer</summary>
    [Description("Warten auf Frachtführer")]
    WartenAufCarrier = 14,

    /// <summary>Kundenseitig erledigt</summary>
    [Description("Kundenseitig erledigt")]
    KundenseitigErledigt = 15,

    /// <summary>Abgeschlossen</summary>
    [Description("Abgeschlossen")]
    Abgeschlossen = 16,

    /// <summary>Storniert</summary>
    [Description("Storniert")]
    Storniert = 17
}
