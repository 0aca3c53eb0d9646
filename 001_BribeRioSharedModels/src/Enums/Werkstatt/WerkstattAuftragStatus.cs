/*
 * Workshop order states with explicit values; 0 to 4 run from Eingang through Test, and the last
 * three, 5 to 7, name outcomes: Abgeschlossen, NichtWirtschaftlich and Fehlgeschlagen.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums.Werkstatt;

public enum WerkstattAuftragStatus
{
    [Description("Eingang")]
    Eingang = 0,

    [Description("Diagnose")]
    Diagnose = 1,

    [Description("Wartet auf Teile")]
    WartetAufTeile = 2,

    [Description("In Reparatur")]
    InReparatur = 3,

    [Description("Test")]
    Test = 4,

    [Description("Abgeschlossen")]
    Abgeschlossen = 5,

    [Description("Nicht wirtschaftlich")]
    NichtWirtschaftlich = 6,

    [Description("Fehlgeschlagen")]
    Fehlgeschlagen = 7,
}
