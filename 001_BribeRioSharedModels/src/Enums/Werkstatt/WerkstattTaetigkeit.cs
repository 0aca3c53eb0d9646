/*
 * Workshop activity kinds with values 0 to 6; Test is labelled „Test / QS“, and Sonstiges (6)
 * takes any other work.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums.Werkstatt;

public enum WerkstattTaetigkeit
{
    [Description("Diagnose")]
    Diagnose = 0,

    [Description("Demontage")]
    Demontage = 1,

    [Description("Reparatur")]
    Reparatur = 2,

    [Description("Montage")]
    Montage = 3,

    [Description("Test / QS")]
    Test = 4,

    [Description("Dokumentation")]
    Dokumentation = 5,

    [Description("Sonstiges")]
    Sonstiges = 6,
}
