/*
 * Statuses of a repair order, each with a German display label via DescriptionAttribute; numbers
 * are explicit, so moving a member does not change its value.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status eines Reparaturauftrags
/// </summary>
public enum ReparaturStatus
{
    /// <summary>Offen</summary>
    [Description("Offen")]
    Offen = 0,

    /// <summary>In Prüfung</summary>
    [Description("In Prüfung")]
    InPruefung = 1,

    /// <summary>In Bearbeitung</summary>
    [Description("In Bearbeitung")]
    InBearbeitung = 2,

    /// <summary>Wartet auf Ersatzteile</summary>
    [Description("Wartet auf Ersatzteile")]
    WartetAufTeile = 3,

    /// <summary>Erledigt</summary>
    [Description("Erledigt")]
    Erledigt = 4,

    /// <summary>Geschlossen</summary>
    [Description("Geschlossen")]
    Geschlossen = 5,
    /// <summary>
    /// Values 6–10 follow Geschlossen = 5, so numeric order does not mirror workflow order.
    /// </summary>
    [Description("Geplant")]
    Geplant = 6,
    [Description("Pausiert")]
    Pausiert = 7,
    /// <summary>
    /// Shown as "Fertig", not by its member name.
    /// </summary>
    [Description("Fertig")]
    Abgeschlossen = 8,
    [Description("Abgerechnet")]
    Abgerechnet = 9,
    [Description("Storniert")]
    Storniert = 10
}
