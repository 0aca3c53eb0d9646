/*
 * Workshop order states, explicitly numbered 0–7 with German labels.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums.Werkstatt;

public enum WerkstattAuftragStatus
{
    /// <summary>
    /// Eingang = 0 is the default value of an uninitialised field of this type.
    /// </summary>
    [Description("Eingang")]                  Eingang                  = 0,
    [Description("Diagnose")]                 Diagnose                 = 1,
    [Description("Wartet auf Teile")]         WartetAufTeile           = 2,
    [Description("In Reparatur")]             InReparatur              = 3,
    [Description("Test")]                     Test                     = 4,
    /// <summary>
    /// Values 6 and 7 follow, naming outcomes other than a completed order.
    /// </summary>
    [Description("Abgeschlossen")]            Abgeschlossen            = 5,
    [Description("Nicht wirtschaftlich")]     NichtWirtschaftlich      = 6,
    [Description("Fehlgeschlagen")]           Fehlgeschlagen           = 7
}
