/*
 * Repair states with fixed explicit values 0 to 11 and German labels; a comparison such as status
 * >= Erledigt (4) also includes Geplant (6) and Klaerung (11).
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ReparaturStatus
{
    [Description("Offen")]
    Offen = 0,

    [Description("In Prüfung")]
    InPruefung = 1,

    [Description("In Bearbeitung")]
    InBearbeitung = 2,

    [Description("Wartet auf Ersatzteile")]
    WartetAufTeile = 3,

    [Description("Erledigt")]
    Erledigt = 4,

    [Description("Geschlossen")]
    Geschlossen = 5,

    [Description("Geplant")]
    Geplant = 6,

    [Description("Pausiert")]
    Pausiert = 7,

    /// <summary>
    /// The member Abgeschlossen is labelled „Fertig“, so its display text differs from its name.
    /// </summary>
    [Description("Fertig")]
    Abgeschlossen = 8,

    [Description("Abgerechnet")]
    Abgerechnet = 9,

    [Description("Storniert")]
    Storniert = 10,

    [Description("Klärung")]
    Klaerung = 11
}
