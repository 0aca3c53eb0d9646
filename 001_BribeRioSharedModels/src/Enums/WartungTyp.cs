/*
 * Maintenance kinds with values 0 to 10: Einmalig, Wiederkehrend and Vorbeugend describe timing, 3
 * to 9 name tasks, and Individuell is 10; the enum is not a flag set, so one value cannot be both
 * Wiederkehrend and Oelwechsel.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum WartungTyp
{
    [Description("Einmalige Wartung")]
    Einmalig = 0,

    [Description("Wiederkehrende Wartung")]
    Wiederkehrend = 1,

    [Description("Vorbeugende Wartung")]
    Vorbeugend = 2,

    [Description("Sicherheitsprüfung")]
    Sicherheitspruefung = 3,

    [Description("Sichtprüfung")]
    Sichtpruefung = 4,

    [Description("Ölwechsel")]
    Oelwechsel = 5,

    [Description("Filterwechsel")]
    Filterwechsel = 6,

    [Description("Reinigung")]
    Reinigung = 7,

    [Description("Schmierung")]
    Schmierung = 8,

    [Description("Kalibrierung")]
    Kalibrierung = 9,

    [Description("Individuell")]
    Individuell = 10,
}
